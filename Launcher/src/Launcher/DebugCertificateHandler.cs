/*
 * Certificate handler whose check returns true for every certificate, whatever its bytes.
 */
using UnityEngine.Networking;

namespace Bellaro.Launcher
{
    public class DebugCertificateHandler : CertificateHandler
    {
        protected override bool ValidateCertificate(byte[] certificateData)
        {
            return true;
        }
    }
}
