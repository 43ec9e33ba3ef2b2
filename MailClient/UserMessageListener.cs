/*
 * Declares message callbacks taking text, optionally a caption and options.
 */
using System.Windows.Forms;

namespace MailClient
{
  public interface UserMessageListener
  {
    object Message(string text);
    object Message(string text, string caption);
    object Message(string text, string caption, object options);
  }
}
