using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Collections;


namespace Norvatec.Crypto
{
    /// <summary>
    /// Reference: Authenticode_PE2.doc in http://msdn.microsoft.com/library/en-us/debug/base/authenticode.asp
    /// </summary>
    public class AuthenticodePEVerify : ISigVerify
    {
        #region ISigVerify Members

        public bool CanHandle(string filename)
        {
            string filenameLower = filename.ToLower();
            return filenameLower.EndsWith(".exe") ||
                filenameLower.EndsWith(".dll") ||
                filenameLower.EndsWith(".ocx") ||
                filenameLower.EndsWith(".sys") ||
                filenameLower.EndsWith(".ax") ||
                filenameLower.EndsWith(".cpl");
        }

        public VerifySignatureResponse Verify(byte[] data)
        {
            return VerifyAuthenticodeSignature(data);
        }

        #endregion

        /// <param name="data">Content of a PE file (.exe, .dll, .ocx, .sys, .ax, .cpl...)</param>
        public static VerifySignatureResponse VerifyAuthenticodeSignature(byte[] data)
        {
            ExeParser parser = null;
            try
            {
                parser = new ExeParser(data);
            }
            catch
            {
                return new VerifySignatureResponse { IsSigned = false, IsValidFormat = false };
            }

            byte[] rawData, sigObject;
            if (parser.GetSignatureData(out rawData, out sigObject))
            {

                return PKCSHelper.VerifyIndirectSignature(rawData, sigObject);
            }
            
            return new VerifySignatureResponse { IsSigned = false };            
        }


        private class ExeParser
        {
            private const short SIG_PE32 = 0x10B;
            private const short SIG_PE32PLUS = 0x20B;
            private const short WIN_CERT_REVISION_1_0 = 0x0100;
            private const short WIN_CERT_REVISION_2_0 = 0x0200;
            private const short WIN_CERT_TYPE_PKCS_SIGNED_DATA = 0x0002;

            private const string spcIndirectDataContext = "1.3.6.1.4.1.311.2.1.4";
            private const string spcSpOpusInfo = "1.3.6.1.4.1.311.2.1.12";

            private byte[] _data;
            private bool _isDosWin16Os2Exe = false;
            private int _peHdrOffset;
            private int _optHdrOffset;
            private bool _isPE32plus = false;
            private int _dataDirOffset;
            private int _numberOfRVA;
            private int _sectionTableOffset;
            private int _sizeOfHeaders;
            private ArrayList _sectionHeaders;


            /// <param name="fileData">The entire content of the file</param>
            public ExeParser (byte[] fileData)
            {
                this._data = fileData;
                if (_data == null)
                {
                    throw new ArgumentNullException("data");
                }
                if (_data.Length < 64) // DOS Header size
                {
                    throw new Exception("File too small");
                }

                // IMAGE_DOS_HEADER.e_magic must be "MZ".
                if (_data[0] != 'M' || _data[1] != 'Z')
                {
                    throw new Exception("MZ header signature not found");
                }

                this._peHdrOffset = GetLongLE(0x3C); // IMAGE_DOS_HEADER.e_lfanew
                _isDosWin16Os2Exe = (_peHdrOffset == 0 || _peHdrOffset < 0 || _peHdrOffset > _data.Length);
                if (_isDosWin16Os2Exe)
                {
                    // DOS, Windows 16, OS/2 executable
                    return;
                }

                if (_peHdrOffset < 0 || _peHdrOffset > _data.Length - 0x18)
                {
                    throw new Exception("New exe header offset (e_lfanew) is invalid");
                }

                // IMAGE_OS2_HEADER.ne_magic must be "NE".
                // IMAGE_VXD_HEADER.e32_magic must be "LE".
                // IMAGE_VXD_HEADER.e32_border must be "LX".
                if ((_data[_peHdrOffset] == 'N' && _data[_peHdrOffset + 1] == 'E') ||
                    (_data[_peHdrOffset] == 'L' && _data[_peHdrOffset + 1] == 'E') ||
                    (_data[_peHdrOffset] == 'L' && _data[_peHdrOffset + 1] == 'X'))
                {
                    // Windows 16, OS/2 executable, or Virtual Device Driver executable
                    // OS/2 and VxD executables have headers that does not comply with the PE Format
                    // specification. They may contain an Authenticode signature.
                    _isDosWin16Os2Exe = true;
                    return;
                }

                // IMAGE_NT_HEADERS.Signature must be "PE\0\0".
                if (_data[_peHdrOffset] != 'P' || _data[_peHdrOffset + 1] != 'E' ||
                    _data[_peHdrOffset + 2] != '\0' || _data[_peHdrOffset + 3] != '\0')
                {
                    // Could be NT, Windows 16 or DOS executable
                    _isDosWin16Os2Exe = true;
                    return;
                }

                int numberOfSections = GetShortLE(this._peHdrOffset + 0x06); // IMAGE_NT_HEADERS.FileHeader.NumberOfSections
                if (numberOfSections < 0)
                {
                    throw new Exception("Invalid NumberOfSections");
                }

                this._optHdrOffset = this._peHdrOffset + 0x18; //sizeof(IMAGE_NT_HEADERS.Signature)
                int sizeOfOptHdr = GetShortLE(this._peHdrOffset + 0x14); //IMAGE_NT_HEADERS.FileHeader.SizeOfOptionalHeader
                if (this._optHdrOffset < 0 || this._optHdrOffset > _data.Length - sizeOfOptHdr ||
                    sizeOfOptHdr < 0x60)
                {
                    throw new Exception("Optional header out of range");
                }

                int peHdrSig = GetShortLE(this._optHdrOffset);
                //IMAGE_NT_HEADERS32.OptionalHeader.Magic
                if (peHdrSig != SIG_PE32 && peHdrSig != SIG_PE32PLUS)
                {
                    throw new Exception("Optional header signature not found");
                }
                _isPE32plus = (peHdrSig == SIG_PE32PLUS);

                // IMAGE_NT_HEADERS.OptionalHeader.DataDirectory
                this._dataDirOffset = _isPE32plus ? _optHdrOffset + 0x70 :
                    _optHdrOffset + 0x60;
                //IMAGE_NT_HEADERS32.OptionalHeader.NumberOfRvaAndSizes
                this._numberOfRVA = GetLongLE(this._dataDirOffset - 0x04);
                if (this._numberOfRVA < 0 || this._numberOfRVA > 0x10)
                {
                    throw new Exception("Invalid NumberOfRvaAndSizes");
                }
                // Make sure _numberOfRVA matches sizeOfPE32OptHdr
                if (this._numberOfRVA * 0x08 + ((_isPE32plus) ? 0x70 : 0x60) != sizeOfOptHdr)
                {
                    throw new Exception("Optional header size doesn't match");
                }

                this._sectionTableOffset = this._optHdrOffset + sizeOfOptHdr;
                // IMAGE_NT_HEADERS32.OptionalHeader.FileAlignment
                int fileAlignment = GetLongLE(this._optHdrOffset + 0x24);
                // IMAGE_NT_HEADERS32.OptionalHeader.SizeOfHeaders
                this._sizeOfHeaders = GetLongLE(this._optHdrOffset + 0x3C);
                if (this._sizeOfHeaders <= this._sectionTableOffset)
                {
                    throw new Exception("Invalid SizeOfHeaders");
                }
                // Verify that section table header is within given boundaries.
                if (this._sectionTableOffset + numberOfSections * 0x28 > this._data.Length)
                {
                    throw new Exception("Invalid Section Table size: table out of range");
                }
                // Parse and store the section headers table
                _sectionHeaders = new ArrayList(numberOfSections);
                for (int i = 0; i < numberOfSections; i++)
                {
                    _sectionHeaders.Add(ParseSectionHeader(this._sectionTableOffset + i * 0x28));
                }

                // Compute the "real" size of the headers
                int minPtrToRawData = _data.Length;
                foreach (SectionHeader sh in _sectionHeaders)
                {
                    if (sh.PointerToRawData > 0 && sh.PointerToRawData < minPtrToRawData)
                    {
                        minPtrToRawData = sh.PointerToRawData;
                    }
                }
                // Gotcha: Some viruses and packers ignore the sizes and mess with the headers...
                // We take the min PtrToRawData as the header size whenever it differs
                // from what is given in the PE headers
                if (minPtrToRawData > this._sizeOfHeaders || minPtrToRawData < this._sizeOfHeaders)
                {
                    _sizeOfHeaders = minPtrToRawData;
                }

                if (fileAlignment <= 0)
                {
                    throw new Exception("Invalid FileAlignment");
                }
                // Verify that all section headers fit within the header boundary.
                if (numberOfSections * 0x28 > (this._sizeOfHeaders - this._sectionTableOffset))
                {
                    throw new Exception("Invalid Section Table size: table too small");
                }
            }

            private SectionHeader ParseSectionHeader (int offset)
            {
                SectionHeader sh = new SectionHeader();

                // IMAGE_SECTION_HEADER.Name
                System.Text.StringBuilder shName = new System.Text.StringBuilder(8);
                for (int i = offset; i < offset + 8; i++)
                {
                    if (_data[i] == 0)
                    {
                        break;
                    }
                    shName.Append((char)_data[i]);
                }
                sh.Name = shName.ToString();
                // IMAGE_SECTION_HEADER.SizeOfRawData
                sh.SizeOfRawData = GetLongLE(offset + 0x10);
                // IMAGE_SECTION_HEADER.PointerToRawData
                sh.PointerToRawData = GetLongLE(offset + 0x14);
                // IMAGE_SECTION_HEADER.Characteristics
                sh.Characteristics = GetLongLE(offset + 0x24);
            
                if (sh.PointerToRawData < 0 || sh.PointerToRawData > this._data.Length)
                {
                    throw new Exception("Section Header " + sh.Name + " PointerToRawData out of range");
                }

                return sh;
            }

            public bool GetSignatureData(out byte[] rawData, out byte[] sigObject)
            {
                rawData = null;
                sigObject = null;

                if (_isDosWin16Os2Exe)
                {
                    return false;
                }

                //
                // Well... Microsoft's PE format is a horrible nightmare!
                //
                // There are actually two different algorithms for getting something that
                // closely resembles a form of "data" from a PE image, yet none of them
                // produce a form that would adapt to the Microsoft's own specification
                // of an Authenticode signature.
                //
                // This code refers to section 68.3 within Microsoft's MSDN (see the
                // "Microsoft Data Format Specification Version 5.0" PE Specification,
                // Authenticode, and other modules found there that the documentation
                // refers to) - we plug holes in the algorithms in places as indicated
                // as "MS missed" whenever we directly contradict that specification:
                //
                // We start with Microsoft Algorithm 1 - as documented on section 68.3,
                // subsection "authenticode PE signatures", subsubsection "Computing the
                // Message Digest".
                //
                int checkSumOffset = _optHdrOffset + 0x40; // offset to IMAGE_NT_HEADERS.OptionalHeader.CheckSum

                // Look for the certificate table in the data directories
                // Make sure we have at least 5 data directories
                if (this._numberOfRVA < 5)
                {
                    return false;
                }
                int certTableOffset = this._dataDirOffset + 0x20; // offset to IMAGE_NT_HEADERS.OptionalHeader.DataDirectory[4]
                int certOffset = GetLongLE(certTableOffset);
                int certSize = GetLongLE(certTableOffset + 0x04);
                if (certOffset == 0 && certSize == 0)
                {
                    //no sig
                    return false;
                }
                if (certOffset <= 0 || certSize <= 0)
                {
                    throw new Exception("Certificate Table offset or size is 0");
                }
                if (certOffset + certSize > this._data.Length)
                {
                    return false;
                }

                // Parse WIN_CERTIFICATE
                //DWORD dwLength
                int winCertLen = GetLongLE(certOffset);
                //WORD wRevision
                int winCertRevision = GetShortLE(certOffset + 0x04);
                //WORD wCertificateType
                int winCertType = GetShortLE(certOffset + 0x06);

                // Make sure we have a PKCS7 SignedData certificate
                if (winCertType != WIN_CERT_TYPE_PKCS_SIGNED_DATA)
                {
                    return false;
                }

                // Verify the wRevision only contains info we are familiar with
                switch (winCertRevision)
                {
                    case (WIN_CERT_REVISION_2_0): //> 4.0
                        break;
                    case (WIN_CERT_REVISION_1_0):
                        throw new Exception("Authenticode version 1 is not supported"); // < 4.0
                    default:
                        throw new Exception("wRevision contains invalid value"); // > 5.0?
                }
                // certSize could contain more than one WIN_CERTIFICATE,
                // but we only interestated on the first one
                // so we verify only the length of this one
                if (certSize < winCertLen)
                {
                   throw new Exception("Certificate Table size doesn't match");
                }

                // Read the PKCS signature (assume WIN_CERT_TYPE_PKCS_SIGNED_DATA)
                sigObject = new byte[winCertLen - 8];
                Array.Copy(_data, certOffset + 0x8, sigObject, 0, sigObject.Length);

                // Compute the beginning of the PE "data" area
                MemoryStream ms = new MemoryStream();
                ms.Write(this._data, 0, checkSumOffset);                                      // from begining of file to CheckSum
                ms.Write(this._data, checkSumOffset + 0x4, certTableOffset - ( checkSumOffset + 0x4 ) );    // from end of CheckSum to Certificate Table
                ms.Write(this._data, certTableOffset + 0x8, _sectionTableOffset - ( certTableOffset + 0x8 ) ); // from end of Certificate Table to Section Table
                ms.Write(this._data, _sectionTableOffset, _sizeOfHeaders - _sectionTableOffset);                  // from SectionTable to end of headers

                int offset = _sizeOfHeaders;
                // Sort section headers by PointerToRawData
                ArrayList sortedSectionHeaders = (ArrayList)_sectionHeaders.Clone();
                sortedSectionHeaders.Sort();

                foreach (SectionHeader sh in sortedSectionHeaders)
                {
                    if (sh.SizeOfRawData < 0 ||
                        sh.PointerToRawData + sh.SizeOfRawData > this._data.Length)
                    {
                        rawData = null;
                        sigObject = null;
                        return false;
                    }

                    // Microsoft missed an important point in their algorithm which says
                    // to write data until the *last* section header PointerToRawData.
                    // ie. "from SectionHeader to last pointer to raw data" - but also 
                    // then, following a strange claim of
                    // adjusting PointToRawData to next multiple of 8 (how?)...
                    //
                    // Why the last PointerToRawData rather than the largest value is another
                    // common-sense mistake they have been making - not to forget the
                    // fact that they finally give up with the inconsistencies at the end.

                    // Required by Authenticode - any and all data is authenticated.
                    if (sh.SizeOfRawData > 0 &&
                        sh.PointerToRawData + sh.SizeOfRawData <= this._data.Length)
                    {
                        ms.Write(this._data, sh.PointerToRawData, sh.SizeOfRawData);
                        offset += sh.SizeOfRawData;
                    }
                }

                // Microsoft missed the point again - they claim to use the "range(s) of
                // data" as computed in their microsoft algorithm one described above.
                // At this point, that "range" is actually data_range(sig_offset, sig_length)
                // while all our computations have been based on data_range(0, sig_offset)
                // so far - but none have been based on data_range(sig_length, file_size)
                // as this last paragraph refer to - it suggests some mathematical
                // voodoo here which simply does not exist within the specification.
                if (offset + certSize < this._data.Length)
                {
                    ms.Write(this._data, offset, this._data.Length - (offset + certSize));
                }

                rawData = ms.ToArray();

                return true;
            }

            private class SectionHeader : IComparable
            {
                private const int IMAGE_SCN_UNINITIALIZED_DATA = 0x00000080;

                public string Name;
                public int SizeOfRawData;
                public int PointerToRawData;
                public int Characteristics;

                public bool Uninitialized
                {
                    get { return (Characteristics & IMAGE_SCN_UNINITIALIZED_DATA) != 0; }
                }

                public int CompareTo(object obj)
                {
                    if (obj is SectionHeader)
                    {
                        return this.PointerToRawData - ((SectionHeader)obj).PointerToRawData;
                    }
                    else
                    {
                        throw new ArgumentException("Parameter is not of type SectionHeader", "obj");
                    }
                }
            }
      
            private int GetShortLE(int offset)
            {
                return (_data[offset + 1] << 8) | (_data[offset]);
            }

            private int GetLongLE(int offset)
            {
                return (_data[offset + 3] << 24) | (_data[offset + 2] << 16) |
                    (_data[offset + 1] << 8) | (_data[offset]);
            }
        }
    }
}
