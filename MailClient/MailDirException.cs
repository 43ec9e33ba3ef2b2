/*
 * Exception for mail folder errors whose ToString returns only the given message.
 */
using System;

namespace MailClient {

	internal class MailDirException : Exception {

		private string errorString;

		public MailDirException (string s) : base (s) {
			errorString = s;
		}

		public override string ToString () {
			return errorString;
		}
	}
}
