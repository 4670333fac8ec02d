/*
 * Signals a malformed or mismatched licence; without a message it reads "Invalid licence!".
 */
using System;

namespace Solrotia.MIPPluginCommons.Licence {
    public class InvalidLicenceException : Exception {
        public InvalidLicenceException() : base("Invalid licence!") {
        }

        public InvalidLicenceException(string message) : base(message) {
        }
    }
}
