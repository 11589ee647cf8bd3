using System.Net.Mail;

/// <summary>
/// One e-mail, sent through System.Net.Mail: the mail server, and the sender when From is not set,
/// come from the config file's mailSettings.
/// </summary>
public class Email
{
    public string From { get; set; }

    public string To { get; set; }

    public string Subject { get; set; }

    public string Body { get; set; }

    public bool IsBodyHtml { get; set; }

    public void Send()
    {
        using (MailMessage message = new MailMessage())
        using (SmtpClient client = new SmtpClient())
        {
            if (From != null && From != string.Empty)
                message.From = new MailAddress(From);
            message.To.Add(To);
            message.Subject = Subject;
            message.Body = Body;
            message.IsBodyHtml = IsBodyHtml;
            client.Send(message);
        }
    }
}
