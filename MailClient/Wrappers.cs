using System.Runtime.InteropServices;

namespace MailClient
{
	/// <summary> Calls into the native libmime library, used only when it lies beside the executable. </summary>
	public class Wrappers
	{
		/// <summary> Prepares the library before its first use. </summary>
		[DllImport(Base.LIBMIME_FILENAME)]
		public static extern void Initialise();

		/// <summary> Decodes a password of the old account file format. </summary>
		[DllImport(Base.LIBMIME_FILENAME, CharSet = CharSet.Ansi)]
		public static extern string DecodePasswordString(string encoded);
	}
}
