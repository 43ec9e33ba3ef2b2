namespace MailClient
{
	/// <summary> What a new SendMailWindow starts from: nothing (or an address), or a message to reply to. </summary>
	public enum MailType
	{
		Undefined,
		Reply
	}
}
