SELECT TOP (1000) n, n * n AS square FROM dbo.numbers ORDER BY n;
