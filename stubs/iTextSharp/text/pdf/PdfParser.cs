// Stand-in for the customised iTextSharp 4.1 PDF library (no registry serves it): own code written
// from the callers in src/PdfSigner.cs and src/PdfVerify.cs, only the members they call.
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace iTextSharp.text.pdf
{
    /// <summary>Reads PDF objects from the bytes of a file.</summary>
    internal class PdfParser
    {
        private readonly byte[] _Data;
        private readonly PdfReader _Reader;

        internal PdfParser(PdfReader reader, byte[] data, int position)
        {
            _Reader = reader;
            _Data = data;
            Position = position;
        }

        internal int Position { get; set; }

        private static bool IsWhite(int b)
        {
            return b == 0 || b == 9 || b == 10 || b == 12 || b == 13 || b == 32;
        }

        private static bool IsDelimiter(int b)
        {
            return "()<>[]{}/%".IndexOf((char)b) >= 0;
        }

        private int Peek(int ahead = 0)
        {
            int p = Position + ahead;
            if (p >= _Data.Length)
                throw new IOException("Unexpected end of PDF data");
            return _Data[p];
        }

        internal void SkipWhite()
        {
            while (Position < _Data.Length)
            {
                if (IsWhite(_Data[Position]))
                    Position++;
                else if (_Data[Position] == '%')
                    while (Position < _Data.Length && _Data[Position] != '\n' && _Data[Position] != '\r')
                        Position++;
                else
                    break;
            }
        }

        /// <summary>A run of regular characters: a number or a keyword.</summary>
        internal string ReadToken()
        {
            SkipWhite();
            int start = Position;
            while (Position < _Data.Length && !IsWhite(_Data[Position]) && !IsDelimiter(_Data[Position]))
                Position++;
            return Encoding.ASCII.GetString(_Data, start, Position - start);
        }

        internal int ReadInt()
        {
            string token = ReadToken();
            int value;
            if (!int.TryParse(token, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out value))
                throw new IOException("Integer expected at " + Position + ", found '" + token + "'");
            return value;
        }

        internal PdfObject ReadIndirectObject()
        {
            ReadInt();
            ReadInt();
            if (ReadToken() != "obj")
                throw new IOException("Indirect object expected at " + Position);
            return ReadObject();
        }

        internal PdfObject ReadObject()
        {
            SkipWhite();
            int c = Peek();
            if (c == '/')
                return ReadName();
            if (c == '(')
                return ReadLiteralString();
            if (c == '[')
            {
                Position++;
                PdfArray array = new PdfArray();
                while (true)
                {
                    SkipWhite();
                    if (Peek() == ']')
                    {
                        Position++;
                        return array;
                    }
                    array.Add(ReadObject());
                }
            }
            if (c == '<' && Peek(1) == '<')
                return ReadDictionaryOrStream();
            if (c == '<')
                return ReadHexString();

            string token = ReadToken();
            if (token == "true" || token == "false" || token == "null")
                return new PdfLiteral(token);
            double number;
            if (!double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
                throw new IOException("Unexpected token '" + token + "' at " + Position);

            // "n g R" is a reference
            int afterNumber = Position;
            int gen;
            if (token.IndexOf('.') < 0 && int.TryParse(ReadToken(), out gen) && ReadToken() == "R")
                return new PdfIndirectReference(_Reader, (int)number);
            Position = afterNumber;
            return new PdfNumber(number);
        }

        private PdfName ReadName()
        {
            Position++;
            MemoryStream bytes = new MemoryStream();
            while (Position < _Data.Length && !IsWhite(_Data[Position]) && !IsDelimiter(_Data[Position]))
            {
                if (_Data[Position] == '#' && Position + 2 < _Data.Length)
                {
                    bytes.WriteByte(Convert.ToByte(Encoding.ASCII.GetString(_Data, Position + 1, 2), 16));
                    Position += 3;
                }
                else
                {
                    bytes.WriteByte(_Data[Position++]);
                }
            }
            return new PdfName(Encoding.UTF8.GetString(bytes.ToArray()));
        }

        private PdfString ReadHexString()
        {
            Position++;
            StringBuilder hex = new StringBuilder();
            while (Peek() != '>')
            {
                if (!IsWhite(Peek()))
                    hex.Append((char)Peek());
                Position++;
            }
            Position++;
            if (hex.Length % 2 == 1)
                hex.Append('0');
            return new PdfString(Convert.FromHexString(hex.ToString()));
        }

        private PdfString ReadLiteralString()
        {
            Position++;
            MemoryStream bytes = new MemoryStream();
            int depth = 0;
            while (true)
            {
                int c = Peek();
                Position++;
                if (c == ')' && depth == 0)
                    break;
                if (c == '(')
                    depth++;
                else if (c == ')')
                    depth--;
                else if (c == '\\')
                {
                    c = Peek();
                    Position++;
                    switch (c)
                    {
                        case 'n': c = '\n'; break;
                        case 'r': c = '\r'; break;
                        case 't': c = '\t'; break;
                        case 'b': c = '\b'; break;
                        case 'f': c = '\f'; break;
                        case '\r':
                            if (Peek() == '\n')
                                Position++;
                            continue;
                        case '\n':
                            continue;
                        default:
                            if (c >= '0' && c <= '7')
                            {
                                int value = c - '0';
                                for (int i = 0; i < 2 && Peek() >= '0' && Peek() <= '7'; i++)
                                    value = value * 8 + (_Data[Position++] - '0');
                                c = value & 0xff;
                            }
                            break;
                    }
                }
                bytes.WriteByte((byte)c);
            }
            return new PdfString(bytes.ToArray());
        }

        private PdfDictionary ReadDictionaryOrStream()
        {
            Position += 2;
            PdfDictionary dict = new PdfDictionary();
            while (true)
            {
                SkipWhite();
                if (Peek() == '>' && Peek(1) == '>')
                {
                    Position += 2;
                    break;
                }
                PdfName key = ReadObject() as PdfName;
                if (key == null)
                    throw new IOException("Dictionary key expected at " + Position);
                dict.Put(key, ReadObject());
            }

            int afterDict = Position;
            if (ReadToken() != "stream")
            {
                Position = afterDict;
                return dict;
            }
            if (Peek() == '\r')
                Position++;
            if (Peek() == '\n')
                Position++;
            PdfNumber length = dict.GetDirect("Length") as PdfNumber;
            // A missing or overlong /Length throws in this stub. iTextSharp's reader instead
            // recovers by searching for the endstream keyword to find the real stream length.
            if (length == null || Position + length.IntValue > _Data.Length)
                throw new IOException("Stream length missing or out of range at " + Position);
            byte[] bytes = new byte[length.IntValue];
            Array.Copy(_Data, Position, bytes, 0, bytes.Length);
            Position += bytes.Length;
            ReadToken(); // endstream

            PdfStream stream = new PdfStream(bytes);
            foreach (var entry in dict.Entries)
                stream.Put(entry.Key, entry.Value);
            return stream;
        }
    }
}
