// Stands in for Sylvan.Data.Excel's .xlsb reading (the ExcelDataReader package refuses .xlsb): the zip's
// workbook part and relationships, shared strings, the cell formats' number formats, and each sheet's
// BIFF12 row and cell records, streamed a row at a time.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace Sylvan.Data.Excel
{
    internal sealed class XlsbBook : Book
    {
        readonly ZipArchive _zip;
        readonly List<string> _parts = new List<string>();             // each sheet's part, parallel to Sheets
        readonly List<string> _strings = new List<string>();
        readonly List<ExcelFormat> _xfs = new List<ExcelFormat>();     // the number format of each cell format
        Stream _sheet;
        int _last, _next;                                              // 1-based: the last row given; the next row header read, 0 for none
        bool _end, _1904;

        public XlsbBook(Stream stream)
        {
            _zip = new ZipArchive(stream, ZipArchiveMode.Read);
            string workbook = Rels("").First(r => r.Key.EndsWith("/officeDocument")).Value;
            var rels = Rels(workbook);
            foreach (var r in Records(workbook))
                if (r.Key == 153) _1904 = (r.Value[0] & 1) != 0;   // BrtWbProp: f1904
                else if (r.Key == 156)   // BrtBundleSh: hsState, iTabID, strRelID, strName
                {
                    int p = 8;
                    string id = Text(r.Value, ref p);
                    Sheets.Add(Text(r.Value, ref p));
                    Hidden.Add(BitConverter.ToInt32(r.Value, 0) != 0);
                    _parts.Add(rels.First(x => x.Id == id).Value);
                }

            string part = rels.FirstOrDefault(x => x.Key.EndsWith("/sharedStrings")).Value;
            if (part != null)
                foreach (var r in Records(part))
                    if (r.Key == 19)   // BrtSSTItem: flags, then the text
                    {
                        int p = 1;
                        _strings.Add(Text(r.Value, ref p));
                    }

            part = rels.FirstOrDefault(x => x.Key.EndsWith("/styles")).Value;
            var codes = new Dictionary<int, string>();
            bool cellXfs = false;
            foreach (var r in part == null ? Enumerable.Empty<KeyValuePair<int, byte[]>>() : Records(part))
            {
                int p = 2;
                if (r.Key == 44) codes[BitConverter.ToUInt16(r.Value, 0)] = Text(r.Value, ref p);   // BrtFmt: ifmt, code
                else if (r.Key == 617 || r.Key == 618) cellXfs = r.Key == 617;                      // Begin/EndCellXFs
                else if (r.Key == 47 && cellXfs)                                                   // BrtXF: ixfeParent, iFmt
                {
                    int id = BitConverter.ToUInt16(r.Value, 2);
                    string code;
                    codes.TryGetValue(id, out code);
                    _xfs.Add(new ExcelFormat(id, code));
                }
            }
        }

        public override void Open(int sheet)
        {
            _sheet?.Dispose();
            _sheet = new BufferedStream(_zip.GetEntry(_parts[sheet]).Open());
            _last = _next = 0;
            _end = false;
        }

        public override bool Next(Row row)
        {
            row.Clear();
            if (_next == 0) Scan(null);
            if (_next == 0) return false;
            row.Number = ++_last;
            if (_last < _next) return true;   // a row the file leaves out: empty
            _next = 0;
            Scan(row);
            return true;
        }

        // reads records up to the next row header, putting the cells met into row
        void Scan(Row row)
        {
            int type, col = -1;
            byte[] d;
            while (!_end && Record(_sheet, out type, out d))
            {
                if (type == 0)   // BrtRowHdr: rw, ixfe, miyRw, flags
                {
                    _next = BitConverter.ToInt32(d, 0) + 1;
                    return;
                }
                if (type == 146) break;   // BrtEndSheetData
                if (row == null || !(type >= 1 && type <= 18 || type == 62)) continue;

                // a cell: column, cell format (24 bits), then its value; the short forms (12-18 for 1-7)
                // leave the column out, taking the one after the last
                bool brief = type >= 12 && type <= 18;
                int o = brief ? 4 : 8, p = o;
                col = brief ? col + 1 : BitConverter.ToInt32(d, 0);
                if (brief) type -= 11;
                object v;
                switch (type)
                {
                    case 2: v = Rk(BitConverter.ToUInt32(d, o)); break;                     // BrtCellRk
                    case 4: case 10: v = d[o] != 0; break;                                   // BrtCellBool, BrtFmlaBool
                    case 5: case 9: v = BitConverter.ToDouble(d, o); break;                  // BrtCellReal, BrtFmlaNum
                    case 6: case 8: v = Text(d, ref p); break;                               // BrtCellSt, BrtFmlaString
                    case 7: v = _strings[BitConverter.ToInt32(d, o)]; break;                 // BrtCellIsst
                    case 62: p = 9; v = Text(d, ref p); break;                               // BrtCellRString: flags, text
                    default: v = null; break;                                                // blank and error cells, as for .xlsx
                }
                int xf = BitConverter.ToInt32(d, o - 4) & 0xFFFFFF;
                var format = v is double ? (xf < _xfs.Count ? _xfs[xf] : ExcelFormat.General) : null;
                // like the package for .xlsx, dates of the 1904 date system are given as 1900 serials
                if (_1904 && format != null && format.Kind != FormatKind.Number) v = (double)v + 1462;
                row.Set(col, v, format);
            }
            _end = true;
        }

        // RkNumber: bit 0 divides by 100, bit 1 says a 30-bit integer, else the top 30 bits of a double
        static double Rk(uint rk)
        {
            double v = (rk & 2) != 0 ? (int)rk >> 2 : BitConverter.Int64BitsToDouble((long)(rk & 0xFFFFFFFC) << 32);
            return (rk & 1) != 0 ? v / 100 : v;
        }

        // XLWideString: a 32-bit character count (-1 for none), then UTF-16
        static string Text(byte[] d, ref int p)
        {
            int n = BitConverter.ToInt32(d, p);
            p += 4;
            if (n < 0) return null;
            string s = Encoding.Unicode.GetString(d, p, n * 2);
            p += n * 2;
            return s;
        }

        // a record: its type and size, each 7 bits a byte with the top bit for more, then the data
        static bool Record(Stream s, out int type, out byte[] data)
        {
            type = 0;
            data = null;
            int b = s.ReadByte();
            if (b < 0) return false;
            type = b & 0x7F;
            if ((b & 0x80) != 0) type |= (s.ReadByte() & 0x7F) << 7;
            int size = 0;
            for (int k = 0; k < 4; k++)
            {
                b = s.ReadByte();
                size |= (b & 0x7F) << (7 * k);
                if ((b & 0x80) == 0) break;
            }
            data = new byte[size];
            for (int got = 0, n; got < size; got += n)
                if ((n = s.Read(data, got, size - got)) <= 0) throw new InvalidDataException("The workbook ends inside a record.");
            return true;
        }

        IEnumerable<KeyValuePair<int, byte[]>> Records(string part)
        {
            using (var s = new BufferedStream(_zip.GetEntry(part).Open()))
            {
                int type;
                byte[] d;
                while (Record(s, out type, out d)) yield return new KeyValuePair<int, byte[]>(type, d);
            }
        }

        // a part's relationships: type (Key), id and target part (Value)
        List<(string Key, string Id, string Value)> Rels(string part)
        {
            string folder = part.Contains('/') ? part.Substring(0, part.LastIndexOf('/') + 1) : "";
            var entry = _zip.GetEntry(folder + "_rels/" + part.Substring(folder.Length) + ".rels");
            if (entry == null) return new List<(string, string, string)>();
            using (var s = entry.Open())
                return XDocument.Load(s).Root.Elements().Select(e => ((string)e.Attribute("Type"), (string)e.Attribute("Id"), Resolve(folder, (string)e.Attribute("Target")))).ToList();
        }

        static string Resolve(string folder, string target)
        {
            var path = new List<string>();
            foreach (var step in (target.StartsWith("/") ? target.Substring(1) : folder + target).Split('/'))
                if (step == "..") path.RemoveAt(path.Count - 1);
                else if (step != "." && step != "") path.Add(step);
            return string.Join("/", path);
        }

        public override void Dispose()
        {
            _sheet?.Dispose();
            _zip.Dispose();
        }
    }
}
