SELECT o.id, o.customer_id, o.total, o.placed_at FROM dbo.orders AS o;
SELECT c.id, c.name, c.email FROM dbo.customers AS c;
