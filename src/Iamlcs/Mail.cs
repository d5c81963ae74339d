using System;
using System.IO;
using System.Net.Mail;
using System.Text;

namespace Iamlcs {

    public class Mail {

        // Builds the message and sends it at once; the body is read from bodyPath when one is given.
        public Mail(SmtpClient smtp, MailAddress to, String from, Encoding bodyEncodingWeb, String subject, String bodyPath, String bodyContent) {
            MailMessage message = new MailMessage(new MailAddress(from), to);
            message.Subject = subject;
            message.BodyEncoding = bodyEncodingWeb;
            message.Body = bodyPath == null ? bodyContent : File.ReadAllText(bodyPath, bodyEncodingWeb);
            smtp.Send(message);
        }
    }
}
