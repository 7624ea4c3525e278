using Ixdalin.Foundation.Core;
using Ixdalin.Foundation.Core.Security.Certificates;
using System.Security.Cryptography.X509Certificates;

namespace Ixdalin.Vms.Installer.Utility;

internal sealed partial class Commands
{
    /// <summary>
    /// Logs a failure as an error and hands the result on.
    /// </summary>
    private Result<X509Certificate2, CertificateServiceException> LogResult(Result<X509Certificate2, CertificateServiceException> result)
    {
        return result.OnFailure(Context.Logger.LogError);
    }

    /// <summary>
    /// Logs a failure as an error; true for success.
    /// </summary>
    private bool LogResult(Result<Unit, CertificateServiceException> result)
    {
        return result.OnFailure(Context.Logger.LogError).IsOk;
    }
}
