/*
 * Defines an exception type that adds nothing to Exception; its three constructors pass the
 * message and inner exception straight to the base class.
 */
using System;
namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License.Infralution
{
    public class SHA1EncryptionNotSupportedException
           : Exception

    {
        public SHA1EncryptionNotSupportedException() : base() { }
        public SHA1EncryptionNotSupportedException(string message) : base(message) { }
        public SHA1EncryptionNotSupportedException(string message, Exception inner) : base(message, inner) { }
    }
}
