/*
 * Sends one email through the Gmail API, using settings from a fixed XML file and an OAuth client
 * secret passed as the first command-line argument. Main loads the sender, recipients, blind copy,
 * subject, body and attachment path from the file, then authorizes for the send-only scope. It
 * builds a MIME message with MimeKit and submits it base64-encoded. The process exit code is 1
 * when the send call completes, and 0 when the settings cannot be read, no argument is given, or
 * building or sending the raw message throws.
 */
using Google.Apis.Auth.OAuth2;
using Google.Apis.Gmail.v1.Data;
using Google.Apis.Gmail.v1;
using Google.Apis.Services;
using MimeKit;
using System;
using System.IO;
using System.Security.Principal;
using System.Text;
using System.Xml;

namespace OAuth2_DRABERIX {
    class Program {
        /// <summary>
        /// Every early failure path returns 0 rather than a distinct error value, so callers can
        /// only tell success from failure.
        /// </summary>
        static int Main(string[] args) {
            string client_id = "";
            String x_client_secret;
            string use_mail = "";
            string use_name = "";
            string to_mail = "";
            string to_name = "";
            string cco = "";
            string Asunto = "";
            string Cuerpo = "";
            string Adjunto = "";
            int retorno;
            string settings_file = @"C:\MySQL\FE\stat.xml";

            if (System.String.IsNullOrEmpty(settings_file) == false) {
                try {
                    XmlDocument xmlDoc = new XmlDocument();
                    xmlDoc.Load(settings_file);

                    // Each tag must exist in the file. GetElementsByTagName returns an empty list
                    // for a missing tag, so [0] yields null and InnerText throws; the catch below
                    // then prints the exception and returns 0.
                    client_id = xmlDoc.GetElementsByTagName("id")[0].InnerText;
                    use_mail = xmlDoc.GetElementsByTagName("from_mail")[0].InnerText;
                    use_name = xmlDoc.GetElementsByTagName("from_name")[0].InnerText;
                    to_mail = xmlDoc.GetElementsByTagName("to_mail")[0].InnerText;
                    to_name = xmlDoc.GetElementsByTagName("to_name")[0].InnerText;
                    cco = xmlDoc.GetElementsByTagName("cco")[0].InnerText;
                    Asunto = xmlDoc.GetElementsByTagName("asunto")[0].InnerText;
                    Cuerpo = xmlDoc.GetElementsByTagName("msg")[0].InnerText;
                    Adjunto = xmlDoc.GetElementsByTagName("adjunto")[0].InnerText;
                } catch (Exception e) {
                    Console.WriteLine(e.ToString());
                    return 0;
                }
            }

            // This check runs after the settings load, so a bad settings file reports its
            // exception even when the argument is also missing.
            if (args.Length == 0) {
                Console.WriteLine("Invalid args");
                return 0;
            }

            // Only the first argument is read.
            x_client_secret = args[0];
            string[] Scopes = { GmailService.Scope.GmailSend };
            //Para acceder al correo
            UserCredential credential = GoogleWebAuthorizationBroker.AuthorizeAsync(
                        new ClientSecrets {
                            ClientId = client_id,
                            ClientSecret = x_client_secret
                        },
                        Scopes,
                        use_mail, //account
                        System.Threading.CancellationToken.None).Result;

            //Revisa que el Token no se haya vencido
            if (credential.Token.IsExpired(Google.Apis.Util.SystemClock.Default)) {
                // Blocks until the refresh finishes, so the service created below starts with an
                // unexpired access token.
                credential.RefreshTokenAsync(System.Threading.CancellationToken.None).Wait();
            }

            // Create Gmail API service.
            var service = new GmailService(new BaseClientService.Initializer() {
                HttpClientInitializer = credential
            });

            // Build the message.
            var email = new MimeMessage();
            email.From.Add(new MailboxAddress(use_name, use_mail));

            // Para
            string[] diferentes_destinosD = to_mail.Split(';');
            foreach (var destino in diferentes_destinosD) {
                email.To.Add(new MailboxAddress(to_name, destino.Trim()));
            }

            // CCO
            if (cco != "") {
                // cco holds a single address, which is used as both the display name and the
                // address.
                email.Bcc.Add(new MailboxAddress(cco, cco));
            }

            email.Subject = Asunto;

            // Build the message body multipart message.
            BodyBuilder bodyBuilder = new BodyBuilder();
            bodyBuilder.TextBody = Cuerpo;

            //Si posee un archivo
            if (Adjunto != "") {
                // Attachments.Add takes a file path and reads that file, so Adjunto must name an
                // existing file.
                bodyBuilder.Attachments.Add(Adjunto);
            }

            email.Body = bodyBuilder.ToMessageBody();

            // Send the message
            try {
                // Write MIME content to memory
                var MimeStream = new MemoryStream();
                email.WriteTo(MimeStream);

                // Create Gmail message from MIME content.
                MimeStream.Position = 0;
                var reader = new StreamReader(MimeStream);

                Message message = new Message();
                var rawString = reader.ReadToEnd();
                // The MIME text is re-encoded as UTF-8 bytes and then base64 encoded into the Raw
                // field the Gmail API sends.
                var raw_bytes = System.Text.Encoding.UTF8.GetBytes(rawString);
                message.Raw = Convert.ToBase64String(raw_bytes);

                // Revisa que el token no este vencido
                if (credential.Token.IsExpired(Google.Apis.Util.SystemClock.Default)) {
                    credential.RefreshTokenAsync(System.Threading.CancellationToken.None).Wait();
                }

                // "me" addresses the account the credential was authorized for. Any exception from
                // this call, or from earlier in the block, sets the exit code to 0.
                service.Users.Messages.Send(message, "me").Execute();
                retorno = 1;
            } catch {
                retorno = 0;
            }

            return retorno;
        }
    }
}
