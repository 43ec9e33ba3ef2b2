using System.Windows.Forms;

namespace MailClient
{
    /*
     Description: 
         Provides progress setting via listener interface by 
         using call back methods.
    */

    public interface CommunicationStatusListener
    {
        void ProgressSet(int value);
        void Message(string text);
        /// <summary>
        /// Progress is reported as plain integers; this gives the listener's upper bound for them.
        /// </summary>
        int GetProgressMaximum();
    }
}
