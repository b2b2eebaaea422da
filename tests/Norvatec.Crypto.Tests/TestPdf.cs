using System.Collections.Generic;
using System.Text;

namespace Norvatec.Crypto.Tests
{
    /// <summary>Small PDFs with a classic cross-reference table: catalog 1, pages 2, page 3, then the given objects from 4 on.</summary>
    internal static class TestPdf
    {
        internal static byte[] Build(string catalogExtra = "", string pageExtra = "", string trailerExtra = "", params string[] objects)
        {
            List<string> bodies = new List<string>
            {
                "<< /Type /Catalog /Pages 2 0 R " + catalogExtra + ">>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] " + pageExtra + ">>"
            };
            bodies.AddRange(objects);
            StringBuilder sb = new StringBuilder("%PDF-1.4\n");
            List<int> offsets = new List<int>();
            for (int i = 0; i < bodies.Count; i++)
            {
                offsets.Add(sb.Length);
                sb.Append(i + 1).Append(" 0 obj\n").Append(bodies[i]).Append("\nendobj\n");
            }
            int xref = sb.Length;
            sb.Append("xref\n0 ").Append(bodies.Count + 1).Append("\n0000000000 65535 f\r\n");
            foreach (int offset in offsets)
                sb.Append(offset.ToString("D10")).Append(" 00000 n\r\n");
            sb.Append("trailer\n<< /Size ").Append(bodies.Count + 1).Append(" /Root 1 0 R ").Append(trailerExtra).Append(">>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
            return Encoding.Latin1.GetBytes(sb.ToString());
        }
    }
}
