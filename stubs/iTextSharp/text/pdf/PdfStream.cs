// Stand-in for the customised iTextSharp 4.1 PDF library (no registry serves it): own code written
// from the callers in src/PdfSigner.cs and src/PdfVerify.cs, only the members they call.
using System;
using System.IO;
using System.IO.Compression;

namespace iTextSharp.text.pdf
{
    /// <summary>A stream object: its dictionary and its bytes as stored in the file.</summary>
    internal class PdfStream : PdfDictionary
    {
        internal PdfStream(byte[] bytes)
        {
            Bytes = bytes;
        }

        internal byte[] Bytes { get; private set; }

        /// <summary>The bytes with a FlateDecode filter and its PNG predictor undone; other filters are left as they are.</summary>
        internal byte[] GetDecodedBytes()
        {
            PdfObject filter = GetDirect("Filter");
            PdfObject parms = GetDirect("DecodeParms");
            PdfArray filters = filter as PdfArray;
            if (filters != null && filters.Size == 1)
            {
                filter = filters[0];
                parms = parms is PdfArray && ((PdfArray)parms).Size == 1 ? PdfReader.GetPdfObjectRelease(((PdfArray)parms)[0]) : parms;
            }
            if (!new PdfName("FlateDecode").Equals(filter))
                return Bytes;
            MemoryStream output = new MemoryStream();
            using (ZLibStream zlib = new ZLibStream(new MemoryStream(Bytes), CompressionMode.Decompress))
            {
                zlib.CopyTo(output);
            }
            PdfDictionary parmsDict = parms as PdfDictionary;
            PdfNumber predictor = parmsDict == null ? null : parmsDict.GetDirect("Predictor") as PdfNumber;
            if (predictor == null || predictor.IntValue < 10)
                return output.ToArray();
            PdfNumber columns = parmsDict.GetDirect("Columns") as PdfNumber;
            return UndoPngPredictor(output.ToArray(), columns == null ? 1 : columns.IntValue);
        }

        /// <summary>Each row is a PNG filter type byte and columns bytes (one byte a pixel), predicted from the row above and the byte left.</summary>
        private static byte[] UndoPngPredictor(byte[] data, int columns)
        {
            MemoryStream output = new MemoryStream();
            byte[] prior = new byte[columns];
            for (int row = 0; row + columns < data.Length; row += columns + 1)
            {
                byte[] line = new byte[columns];
                Array.Copy(data, row + 1, line, 0, columns);
                for (int i = 0; i < columns; i++)
                {
                    int left = i > 0 ? line[i - 1] : 0;
                    int upLeft = i > 0 ? prior[i - 1] : 0;
                    int p = left + prior[i] - upLeft;
                    switch (data[row])
                    {
                        case 1: line[i] += (byte)left; break;
                        case 2: line[i] += prior[i]; break;
                        case 3: line[i] += (byte)((left + prior[i]) / 2); break;
                        case 4:
                            int pa = Math.Abs(p - left), pb = Math.Abs(p - prior[i]), pc = Math.Abs(p - upLeft);
                            line[i] += (byte)(pa <= pb && pa <= pc ? left : pb <= pc ? prior[i] : upLeft);
                            break;
                    }
                }
                output.Write(line, 0, columns);
                prior = line;
            }
            return output.ToArray();
        }

        internal override void ToPdf(Stream os)
        {
            Put("Length", new PdfNumber(Bytes.Length));
            base.ToPdf(os);
            Write(os, "\nstream\n");
            os.Write(Bytes, 0, Bytes.Length);
            Write(os, "\nendstream");
        }
    }
}
