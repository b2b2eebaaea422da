// Stand-in for the customised iTextSharp 4.1 PDF library (no registry serves it): own code written
// from the callers in src/PdfSigner.cs and src/PdfVerify.cs, only the members they call.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace iTextSharp.text.pdf
{
    public class AcroFields
    {
        private readonly PdfReader _Reader;
        private readonly Hashtable _Fields = new Hashtable();
        private readonly Dictionary<string, PdfIndirectReference> _FieldRefs = new Dictionary<string, PdfIndirectReference>();
        private readonly List<string> _SignatureFields = new List<string>();

        internal AcroFields(PdfReader reader)
        {
            _Reader = reader;
            PdfDictionary acroForm = reader.AcroForm;
            PdfArray fields = acroForm == null ? null : acroForm.GetDirect("Fields") as PdfArray;
            if (fields != null)
            {
                foreach (PdfObject field in fields.ArrayList)
                    AddField(field, null, null, 0);
            }
            Xfa = new XfaForm(acroForm);
        }

        private void AddField(PdfObject fieldRef, string parentName, PdfObject parentType, int depth)
        {
            PdfDictionary field = PdfReader.GetPdfObjectRelease(fieldRef) as PdfDictionary;
            if (field == null || depth > 32)
                return;
            PdfString title = field.GetDirect("T") as PdfString;
            string name = title == null ? parentName : parentName == null ? title.ToUnicodeString() : parentName + "." + title.ToUnicodeString();
            PdfObject type = field.GetDirect("FT") ?? parentType;

            PdfArray kids = field.GetDirect("Kids") as PdfArray;
            bool hasFieldKids = false;
            if (kids != null)
            {
                foreach (PdfObject kid in kids.ArrayList)
                {
                    PdfDictionary kidDict = PdfReader.GetPdfObjectRelease(kid) as PdfDictionary;
                    if (kidDict != null && kidDict.Contains(new PdfName("T")))
                    {
                        hasFieldKids = true;
                        AddField(kid, name, type, depth + 1);
                    }
                }
            }
            if (hasFieldKids || name == null)
                return;
            // Each name maps straight to its field dictionary here. In iTextSharp, Fields holds
            // AcroFields.Item objects that carry the merged, widget and value dictionaries of each
            // field.
            _Fields[name] = field;
            _FieldRefs[name] = fieldRef as PdfIndirectReference;
            if (new PdfName("Sig").Equals(type))
                _SignatureFields.Add(name);
        }

        /// <summary>Fully qualified field name -> field dictionary.</summary>
        public Hashtable Fields
        {
            get { return _Fields; }
        }

        public XfaForm Xfa { get; private set; }

        internal PdfIndirectReference GetFieldReference(string name)
        {
            PdfIndirectReference reference;
            return _FieldRefs.TryGetValue(name, out reference) ? reference : null;
        }

        public ArrayList GetSignatureNames()
        {
            ArrayList names = new ArrayList();
            foreach (string name in _SignatureFields)
                if (GetSignatureDictionary(name) != null)
                    names.Add(name);
            return names;
        }

        public ArrayList GetBlankSignatureNames()
        {
            ArrayList names = new ArrayList();
            foreach (string name in _SignatureFields)
                if (GetSignatureDictionary(name) == null)
                    names.Add(name);
            return names;
        }

        public PdfDictionary GetSignatureDictionary(string name)
        {
            PdfDictionary field = _Fields[name] as PdfDictionary;
            return field == null ? null : field.GetDirect("V") as PdfDictionary;
        }

        /// <summary>Reads the signature of the field over the bytes that its /ByteRange names.</summary>
        public PdfPKCS7 VerifySignature(string name)
        {
            PdfDictionary sig = GetSignatureDictionary(name);
            if (sig == null)
                return null;
            PdfString contents = sig.GetDirect("Contents") as PdfString;
            PdfArray byteRange = sig.GetDirect("ByteRange") as PdfArray;
            if (contents == null || byteRange == null)
                throw new IOException("Signature " + name + " has no /Contents or /ByteRange");

            MemoryStream signed = new MemoryStream();
            byte[] data = _Reader.Data;
            for (int i = 0; i + 1 < byteRange.Size; i += 2)
            {
                int start = ((PdfNumber)byteRange[i]).IntValue;
                int length = ((PdfNumber)byteRange[i + 1]).IntValue;
                start = Math.Clamp(start, 0, data.Length);
                signed.Write(data, start, Math.Clamp(length, 0, data.Length - start));
            }
            PdfPKCS7 pkcs7 = new PdfPKCS7(contents.GetBytes(), sig.GetDirect("SubFilter") as PdfName, signed.ToArray());
            PdfString date = sig.GetDirect("M") as PdfString;
            if (date != null && !pkcs7.IsTsp)
                pkcs7.SignDate = PdfDate.Decode(date.ToUnicodeString());
            return pkcs7;
        }
    }
}
