/*
 * Computes a certificate's subject key identifier and returns it as base64. It reads the native
 * certificate context behind the certificate handle. The identifier comes from the certificate's
 * key identifier extension if one exists; otherwise it is either the SHA-1 of the public key bits
 * or the key identifier property that CryptoAPI reports, depending on UseRfc3280. The first result
 * is cached for the life of the object.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Norvatec.Crypto.SoapSec
{
  public class SubjectKeyIdentifier
  {
    // By default, key identifiers are taken from CAPI (the MSXML way) instead of hashing the public key.
    private const bool USE_RFC_3280 = false;

    /// <summary>
    /// Null means the constructor was given no preference, so the constant default applies.
    /// </summary>
    private bool? _UseRfc3280;
    private bool UseRfc3280
    {
      get
      {
        return _UseRfc3280.HasValue ? _UseRfc3280.Value : USE_RFC_3280;
      }
      set
      {
        _UseRfc3280 = value;
      }
    }

    /// <summary>
    /// Filled on the first call and returned unchanged afterwards.
    /// </summary>
    private byte[] _keyIdentifier;
    /// <summary>
    /// Native certificate context pointer that the native methods below read from.
    /// </summary>
    private IntPtr _handle;
    // an own copy of the certificate keeps _handle valid while this object lives
    private X509Certificate _cert;

    public SubjectKeyIdentifier(X509Certificate cert)
    {
      _cert = new X509Certificate(cert);
      _handle = _cert.Handle;

    }

    public SubjectKeyIdentifier(X509Certificate2 cert)
    {
      _cert = new X509Certificate(cert);
      _handle = _cert.Handle;
    }

    public SubjectKeyIdentifier(X509Certificate cert, bool useRFC3280)
    {
      _cert = new X509Certificate(cert);
      _handle = _cert.Handle;
      UseRfc3280 = useRFC3280;
    }

    public SubjectKeyIdentifier(X509Certificate2 cert, bool useRFC3280)
    {
      _cert = new X509Certificate(cert);
      _handle = _cert.Handle;
      UseRfc3280 = useRFC3280;
    }

    /// <summary>
    /// Throws if no identifier could be found, because Convert.ToBase64String does not accept a
    /// null array.
    /// </summary>
    public string GetKeyIdentifier()
    {
      return Convert.ToBase64String(GetKeyIdentifier(UseRfc3280));
    }

    /// <summary>
    /// The caching covers all three sources, so the mode chosen on the first call decides the
    /// result from then on.
    /// </summary>
    private byte[] GetKeyIdentifier(bool useRFC3280)
    {
      if (_keyIdentifier == null)
      {
        _keyIdentifier = GetKeyIdentifierFromExtension();
        if (_keyIdentifier == null)
        {
          if (useRFC3280)
            _keyIdentifier = GetKeyIdentifierFromPublicKey();
          else
            _keyIdentifier = GetKeyIdentifierFromCAPI();
        }
        // Keeps this object, and so _cert, alive until the native reads above have finished.
        GC.KeepAlive(this);
      }
      return _keyIdentifier;
    }

    private byte[] GetKeyIdentifierFromExtension()
    {
      /* Some implementations store the SKI in the cert as extension 2.5.29.14.  If it's not there, we'll have to manually 
       * compute it. */

      byte[] skiExtValue = null;

      CERT_CONTEXT context = (CERT_CONTEXT)Marshal.PtrToStructure(_handle, typeof(CERT_CONTEXT));
      CERT_INFO certInfo = (CERT_INFO)Marshal.PtrToStructure(context.pCertInfo, typeof(CERT_INFO));
      IntPtr rgPtr = certInfo.rgExtension;
      // Steps through cExtension entries; with three entries it reads at offsets 0, s and 2s,
      // where s is the size of CERT_EXTENSION.
      for (int i = 0; i < certInfo.cExtension; i++)
      {
        CERT_EXTENSION ext = (CERT_EXTENSION)Marshal.PtrToStructure(rgPtr, typeof(CERT_EXTENSION));
        if (ext.pszObjId == "2.5.29.14")
        {
          IntPtr ptr = IntPtr.Zero;
          uint cbData = 0;
          try
          {
            /* This flag makes CryptDecodeObjectEx allocate the buffer for the decoded CRYPT_DATA_BLOB,
             * which we later push into a .NET byte array. */
            const uint CRYPT_DECODE_ALLOC_FLAG = 0x8000;

            // Decodes the extension's DER octet string into a blob allocated by the call. Failure
            // throws a bare Exception.
            if (!(NativeMethods.CryptDecodeObjectEx(CertEncodingType.PKCS_7_OR_X509_ASN_ENCODING, ext.pszObjId, ext.Value.pbData, ext.Value.cbData, CRYPT_DECODE_ALLOC_FLAG, IntPtr.Zero, ref ptr, ref cbData)))
              throw new Exception();

            CRYPTOAPI_BLOB apiBlob = (CRYPTOAPI_BLOB)Marshal.PtrToStructure(ptr, typeof(CRYPTOAPI_BLOB));
            skiExtValue = new byte[apiBlob.cbData];

            Marshal.Copy(apiBlob.pbData, skiExtValue, 0, (int)apiBlob.cbData);
          }
          finally
          {
            // Frees the decoded buffer even if the copy fails.
            if (ptr != IntPtr.Zero)
              Marshal.FreeHGlobal(ptr);
          }
          break;
        }
        rgPtr = new IntPtr((long)rgPtr + Marshal.SizeOf(typeof(CERT_EXTENSION)));
      }
      GC.KeepAlive(this);
      return skiExtValue;
    }

    /// <summary>
    /// Hashes only the subjectPublicKey bit string, not the algorithm identifier, giving a 20-byte
    /// SHA-1 value.
    /// </summary>
    private byte[] GetKeyIdentifierFromPublicKey()
    {
      byte[] keyIdentifier = null;

      CERT_CONTEXT context = (CERT_CONTEXT)Marshal.PtrToStructure(_handle, typeof(CERT_CONTEXT));
      CERT_INFO certInfo = (CERT_INFO)Marshal.PtrToStructure(context.pCertInfo, typeof(CERT_INFO));

      byte[] pbData = new byte[(int)certInfo.SubjectPublicKeyInfo.PublicKey.cbData];

      HashAlgorithm sha1 = SHA1.Create();

      Marshal.Copy(certInfo.SubjectPublicKeyInfo.PublicKey.pbData, pbData, 0, (int)certInfo.SubjectPublicKeyInfo.PublicKey.cbData);
      keyIdentifier = sha1.ComputeHash(pbData);
      sha1.Clear();
      return keyIdentifier;
    }

    private byte[] GetKeyIdentifierFromCAPI()
    {
      /* AKA MSXML's handling of key identifiers */
      byte[] keyIdentifier = null;
      IntPtr ptr = IntPtr.Zero;
      int cbPtr = 0;

      try
      {
        // The first call passes no buffer and only reports the required size in cbPtr; the second
        // call fills the buffer it was given.
        if (NativeMethods.CertGetCertificateContextProperty(_handle, CertContextProperty.CERT_KEY_IDENTIFIER_PROP_ID, IntPtr.Zero, ref cbPtr))
        {
          ptr = Marshal.AllocHGlobal(cbPtr);
          // If the property cannot be read, keyIdentifier stays null.
          if (NativeMethods.CertGetCertificateContextProperty(_handle, CertContextProperty.CERT_KEY_IDENTIFIER_PROP_ID, ptr, ref cbPtr))
          {
            keyIdentifier = new byte[cbPtr];
            Marshal.Copy(ptr, keyIdentifier, 0, cbPtr);
          }
        }
      }
      finally
      {
        if (ptr != IntPtr.Zero)
          Marshal.FreeHGlobal(ptr);
      }
      GC.KeepAlive(this);
      return keyIdentifier;
    }
  }

  /// <summary>
  /// P/Invoke declarations for crypt32, with a demand for unmanaged-code permission.
  /// </summary>
  [System.Security.Permissions.SecurityPermission(System.Security.Permissions.SecurityAction.Demand, UnmanagedCode = true)]
  internal class NativeMethods
  {
    /// <summary>
    /// CharSet.Ansi marshals the OID string as the narrow string that lpszStructType expects.
    /// </summary>
    [DllImport("crypt32", SetLastError = true, CharSet = CharSet.Ansi)]
    internal static extern bool CryptDecodeObjectEx(CertEncodingType dwCertEncodingType, string lpszStructType,
           IntPtr pbEncoded, uint cbEncoded, uint dwFlags,
           IntPtr pDecodePara, ref IntPtr pvStructInfo,
           ref uint pcbStructInfo);

    [DllImport("crypt32", SetLastError = true, CharSet = CharSet.Unicode)]
    internal static extern bool CertGetCertificateContextProperty(IntPtr pCertContext, CertContextProperty dwPropId, IntPtr pvData, ref int pcbData);

    /// <summary>
    /// The private constructor prevents instances; only the static externs are used.
    /// </summary>
    private NativeMethods() { }
  }
}
