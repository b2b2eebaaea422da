/*
 * Writes minimal one-page PDFs as Latin-1 text, in one of two forms. Build uses a classic
 * cross-reference table and trailer. BuildWithStreams packs the objects into a compressed object
 * stream indexed by a cross-reference stream. Both take their first three objects from Bodies.
 * Latin-1 keeps one byte per character, so string lengths equal byte offsets.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace Norvatec.Crypto.Tests
{
    /// <summary>Small PDFs with a classic cross-reference table: catalog 1, pages 2, page 3, then the given objects from 4 on.</summary>
    internal static class TestPdf
    {
        internal static byte[] Build(string catalogExtra = "", string pageExtra = "", string trailerExtra = "", params string[] objects)
        {
            List<string> bodies = Bodies(catalogExtra, pageExtra, objects);
            StringBuilder sb = new StringBuilder("%PDF-1.4\n");
            List<int> offsets = new List<int>();
            for (int i = 0; i < bodies.Count; i++)
            {
                // This is the byte offset of the object, valid because Latin-1 maps every
                // character to one byte. For example, object 1 starts at 9, just after the
                // nine-character header.
                offsets.Add(sb.Length);
                sb.Append(i + 1).Append(" 0 obj\n").Append(bodies[i]).Append("\nendobj\n");
            }
            int xref = sb.Length;
            // The subsection starts at object 0, the head of the free list, so its count is one
            // more than the number of bodies. Each entry is exactly 20 bytes (10 + 1 + 5 + 1 + 1 +
            // 2), which is why the lines end in \r\n.
            sb.Append("xref\n0 ").Append(bodies.Count + 1).Append("\n0000000000 65535 f\r\n");
            foreach (int offset in offsets)
                sb.Append(offset.ToString("D10")).Append(" 00000 n\r\n");
            // trailerExtra is placed inside the trailer dictionary just before >>, so it must end
            // with its own space or delimiter.
            sb.Append("trailer\n<< /Size ").Append(bodies.Count + 1).Append(" /Root 1 0 R ").Append(trailerExtra).Append(">>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
            return Encoding.Latin1.GetBytes(sb.ToString());
        }

        /// <summary>The same objects in an object stream (n + 1), indexed by a cross-reference stream (n + 2) with Flate and the PNG Up predictor.</summary>
        internal static byte[] BuildWithStreams(string catalogExtra = "")
        {
            List<string> bodies = Bodies(catalogExtra, "", new string[0]);
            int n = bodies.Count;
            StringBuilder header = new StringBuilder();
            StringBuilder content = new StringBuilder();
            for (int i = 0; i < n; i++)
            {
                // Each header pair gives an object number and that object's offset inside the
                // content, counted from /First. For example, the header starts 1 0 2 L, where L is
                // the catalog body's length plus its newline.
                header.Append(i + 1).Append(' ').Append(content.Length).Append(' ');
                content.Append(bodies[i]).Append('\n');
            }
            MemoryStream pdf = new MemoryStream();
            Write(pdf, "%PDF-1.5\n");
            int objStm = (int)pdf.Position;
            WriteStream(pdf, n + 1, "/Type /ObjStm /N " + n + " /First " + header.Length, Encoding.Latin1.GetBytes(header.ToString() + content));

            // rows of W [1 4 1]: 0 free, 1..n in the object stream, n + 1 and n + 2 at their offsets
            int xref = (int)pdf.Position;
            List<byte[]> rows = new List<byte[]> { new byte[6] };
            for (int i = 0; i < n; i++)
                rows.Add(new byte[] { 2, 0, 0, 0, (byte)(n + 1), (byte)i });
            foreach (int offset in new[] { objStm, xref })
                rows.Add(new byte[] { 1, (byte)(offset >> 24), (byte)(offset >> 16), (byte)(offset >> 8), (byte)offset, 0 });
            MemoryStream predicted = new MemoryStream();
            for (int r = 0; r < rows.Count; r++)
            {
                predicted.WriteByte(2);
                for (int i = 0; i < 6; i++)
                    predicted.WriteByte((byte)(rows[r][i] - (r == 0 ? 0 : rows[r - 1][i])));
            }
            WriteStream(pdf, n + 2, "/Type /XRef /Size " + (n + 3) + " /W [1 4 1] /Root 1 0 R /DecodeParms << /Predictor 12 /Columns 6 >>", predicted.ToArray());
            Write(pdf, "startxref\n" + xref + "\n%%EOF\n");
            return pdf.ToArray();
        }

        private static List<string> Bodies(string catalogExtra, string pageExtra, string[] objects)
        {
            List<string> bodies = new List<string>
            {
                "<< /Type /Catalog /Pages 2 0 R " + catalogExtra + ">>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] " + pageExtra + ">>"
            };
            bodies.AddRange(objects);
            return bodies;
        }

        private static void WriteStream(MemoryStream pdf, int number, string entries, byte[] data)
        {
            MemoryStream compressed = new MemoryStream();
            // leaveOpen keeps compressed usable after the zlib stream is disposed. Disposing first
            // flushes the final block, so Length counts every compressed byte. The zlib framing is
            // what FlateDecode expects.
            using (ZLibStream zlib = new ZLibStream(compressed, CompressionLevel.Optimal, true))
                zlib.Write(data);
            Write(pdf, number + " 0 obj\n<< " + entries + " /Filter /FlateDecode /Length " + compressed.Length + " >>\nstream\n");
            pdf.Write(compressed.ToArray());
            Write(pdf, "\nendstream\nendobj\n");
        }

        private static void Write(MemoryStream pdf, string text)
        {
            pdf.Write(Encoding.Latin1.GetBytes(text));
        }
    }
}
