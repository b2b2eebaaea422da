// Stand-in for the customised iTextSharp 4.1 PDF library (no registry serves it): own code written
// from the callers in src/PdfSigner.cs and src/PdfVerify.cs, only the members they call.
namespace iTextSharp.text.pdf
{
    public class PdfSignature : PdfDictionary
    {
        public PdfSignature(PdfName filter, PdfName subFilter)
        {
            Put(PdfName.TYPE, new PdfName("Sig"));
            Put("Filter", filter);
            Put("SubFilter", subFilter);
        }

        public PdfDate Date
        {
            set { Put("M", value); }
        }

        public string Name
        {
            set { Put("Name", new PdfString(value)); }
        }

        public string Reason
        {
            set { Put("Reason", new PdfString(value)); }
        }

        public string Location
        {
            set { Put("Location", new PdfString(value)); }
        }
    }
}
