/*
 * Byte and XPath string helpers used during verification.
 */
using System;
using System.Text;

namespace Norvatec.Crypto
{
    public static class VerifyHelper
    {
        public static string ToHexString(byte[] data)
        {
            return Convert.ToHexString(data);
        }

        public static bool ArrayEquals(byte[] a, byte[] b)
        {
            // Two nulls count as equal, exactly one null as unequal.
            if (a == null || b == null)
                return a == b;
            return a.AsSpan().SequenceEqual(b);
        }

        /// <summary>
        /// Vrací XPath literál pro libovolný řetězec (i s apostrofy a uvozovkami).
        /// </summary>
        public static string EscapeXPathStringLiteral(string value)
        {
            // XPath 1.0 literals cannot escape quotes, so the value gets whichever quote it lacks.
            // For example, a'b"c holds both and becomes concat('a', "'", 'b"c').
            if (!value.Contains("'"))
                return "'" + value + "'";
            if (!value.Contains("\""))
                return "\"" + value + "\"";
            StringBuilder sb = new StringBuilder("concat(");
            string[] parts = value.Split('\'');
            for (int i = 0; i < parts.Length; i++)
            {
                if (i > 0)
                    sb.Append(", \"'\", ");
                sb.Append("'").Append(parts[i]).Append("'");
            }
            return sb.Append(")").ToString();
        }
    }
}
