using System.Net.Mail;

namespace DashBoardTemplate.ApplicationServices
{
    /// <summary>
    /// Sends HTML mail through the server and sender of Web.config's mailSettings.
    /// </summary>
    public class MailService
    {
        public void SendMail(string to, string subject, string body)
        {
            using (var client = new SmtpClient())
            using (var message = new MailMessage { Subject = subject, Body = body, IsBodyHtml = true })
            {
                message.To.Add(to);
                client.Send(message);
            }
        }
    }
}
