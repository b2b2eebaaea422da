// Stand-in for the customised iTextSharp 4.1 PDF library (no registry serves it): own code written
// from the callers in src/PdfSigner.cs and src/PdfVerify.cs, only the members they call.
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

        /// <summary>The bytes with a FlateDecode filter undone; other filters are left as they are.</summary>
        internal byte[] GetDecodedBytes()
        {
            PdfObject filter = GetDirect("Filter");
            PdfArray filters = filter as PdfArray;
            if (filters != null && filters.Size == 1)
                filter = filters[0];
            if (!new PdfName("FlateDecode").Equals(filter))
                return Bytes;
            MemoryStream output = new MemoryStream();
            using (ZLibStream zlib = new ZLibStream(new MemoryStream(Bytes), CompressionMode.Decompress))
            {
                zlib.CopyTo(output);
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
