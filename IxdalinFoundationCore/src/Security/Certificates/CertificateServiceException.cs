/*
 * Exception type for certificate service errors, built on AggregateException so that one or many
 * causes can be attached.
 */
using System;

namespace Ixdalin.Foundation.Core.Security.Certificates
{
    public class CertificateServiceException:AggregateException
    {
        public CertificateServiceException(string message):base(message){}
        public CertificateServiceException(string message, Exception innerException):base(message,innerException){}
        /// <summary>
        /// Each supplied exception appears in InnerExceptions.
        /// </summary>
        public CertificateServiceException(string message, System.Collections.Generic.IEnumerable<Exception> innerExceptions):base(message,innerExceptions){}
    }
}
