using System.IO;
using System.Linq;
using System.Security.Cryptography.Pkcs;

namespace IXVEVO
{
    /// <summary>
    /// Checks the detached signature that a package ships beside each of its config files.
    /// </summary>
    public static class HPSignVerifying
    {
        private const string SIGNATURE_EXTENSION = ".sig";
        private const string SHA256_OID = "2.16.840.1.101.3.4.2.1";

        /// <summary>
        /// True only when "path.sig" holds a CMS signature of the file's bytes, made with SHA-256
        /// by a certificate whose chain this machine trusts. A missing file gives false; a corrupt
        /// signature or an untrusted chain throws.
        /// </summary>
        public static bool VerifyExternalSignatureSHA256(string path)
        {
            string signaturePath = path + SIGNATURE_EXTENSION;
            if (!File.Exists(path) || !File.Exists(signaturePath))
            {
                Global.Log.Error("Signature file not found: {0}", signaturePath);
                return false;
            }

            SignedCms cms = new SignedCms(new ContentInfo(File.ReadAllBytes(path)), true);
            cms.Decode(File.ReadAllBytes(signaturePath));
            cms.CheckSignature(false);

            return cms.SignerInfos.Count > 0 && cms.SignerInfos.Cast<SignerInfo>().All(s => s.DigestAlgorithm.Value == SHA256_OID);
        }
    }
}
