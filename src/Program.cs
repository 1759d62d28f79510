/*
 * Sends one email over SMTP with MailKit, configured entirely from command-line options. Main
 * first calls ParseArgs, which fills the static _args struct and checks the required fields; a
 * parse error or a missing field prints the usage text and returns -1. Main then parses the sender
 * and recipients into MimeKit addresses, optionally appends a signature file, and builds a text or
 * HTML body. It connects, authenticates when the server offers mechanisms and credentials were
 * given, and sends. Log reads _args, so it writes to the log file only once ParseArgs has set
 * -log, and failures while sending are logged before returning -1.
 */
using System;
using System.Text;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using MailKit.Net.Smtp;
using MimeKit;

namespace BriveTix
{
    /*
     * Usage: BriveTix -server <SMTPservername:port> -f <from> -t <to1,to2..> -s <subject> -body <body> [-u <user> -pwd <password>]
     *
    */
    class Program
    {
        /// <summary>
        /// Holds every parsed option; because it lives in a static field, anything not given stays
        /// null, 0 or false.
        /// </summary>
        struct ProgramArgs
        {
            public string sServer;
            public int iPort;
            public string sSender;
            public string[] aRecipients;
            public string sSubject;
            public string sUser;
            public string sBody;
            public string sPassword;
            public string sLogFile;
            public bool bHTML;
            public string sSignaturePath;
        }

        /// <summary>
        /// Shared by ParseArgs, Main and Log; Log decides from sLogFile here whether to also write
        /// to a file.
        /// </summary>
        static ProgramArgs _args;

        static void PrintUsage()
        {
            Console.WriteLine("Usage: BriveTix -server <SMTPservername:port> -f <from> -t <to1,to2..> -s \"<subject>\" -body \"<body>\" [-html] [-u <user> -pwd <password>] [-log \"<log file path>\"] [-signature \"<signature file path>\"]");
        }

        /// <summary>
        /// Returns true only when server, sender, recipients, subject and body are all non-empty;
        /// only the first missing one is logged. Unknown arguments are skipped silently, and a
        /// repeated option overwrites the earlier value.
        /// </summary>
        static bool ParseArgs(string[] args)
        {
            //Initial defaults
            _args.iPort = 25;

            for (int idx = 0; idx < args.Length; idx++)
            {
                // Lowering affects only option matching; values are read unchanged via
                // args[++idx].
                string sArg = args[idx].ToLower();

                switch (sArg)
                {
                    case "-server":
                        {
                            // Only the first ':' part is the host and the second is the port; any
                            // further parts are ignored, and a port that is not a number makes
                            // int.Parse throw, which Main treats as bad arguments.
                            var sServerParts = args[++idx].Split(new char[] { ':' });

                            _args.sServer = sServerParts[0];
                            if (sServerParts.Length > 1)
                                _args.iPort = int.Parse(sServerParts[1]);

                            break;
                        }

                    case "-u":
                        // An option that needs a value and is the last argument makes args[++idx]
                        // throw an IndexOutOfRangeException, which Main treats as bad arguments.
                        _args.sUser = args[++idx];
                        break;

                    case "-pw":
                    case "-pwd":
                        _args.sPassword = args[++idx];
                        break;


                    case "-body":
                        _args.sBody = args[++idx];
                        // Turns an escaped quote into a plain one, so He said \"hi\" becomes He
                        // said "hi".
                        _args.sBody = _args.sBody.Replace("\\\"", "\"");
                        break;

                    case "-s":
                        _args.sSubject = args[++idx];
                        break;

                    case "-f":
                        _args.sSender = args[++idx];
                        break;

                    case "-t":
                        {
                            _args.aRecipients = args[++idx].Split(new char[] { ',' });
                            break;
                        }


                    case "-log":
                        _args.sLogFile = args[++idx];
                        break;

                    case "-html":
                        _args.bHTML = true;
                        break;

                    case "-signature":
                        _args.sSignaturePath = args[++idx];
                        break;
                }
            }

            //Handle | replacement
            if (_args.sBody != null)
            {
                // Runs after the loop so -html works whether it comes before or after -body: "a|b"
                // becomes "a<br>\r\nb" in HTML mode or "a\r\nb" in text mode.
                if (_args.bHTML)
                {
                    _args.sBody = _args.sBody.Replace("|", "<br>\r\n");
                }
                else
                {
                    _args.sBody = _args.sBody.Replace("|", "\r\n");
                }
            }

            //Inline check for required params
            bool bRet = false;
            if (String.IsNullOrEmpty(_args.sServer))
            {
                Log("ERROR: -server not specified");
            }
            else if (String.IsNullOrEmpty(_args.sSender))
            {
                Log("ERROR: -f(rom) not specified");
            }
            else if (_args.aRecipients == null || _args.aRecipients.Length == 0)
            {
                Log("ERROR: -t(o) notspecified");
            }
            else if (String.IsNullOrEmpty(_args.sSubject))
            {
                Log("ERROR: -s(ubject) not specified");
            }
            else if (String.IsNullOrEmpty(_args.sBody))
            {
                Log("ERROR: -body not specified");
            }
            else
            {
                bRet = true;
            }

            return bRet;
        }

        /// <summary>
        /// The timestamp is added to the format string before args are applied, so placeholders
        /// such as {0} in sFormat still work; the file is opened, appended and closed on each call.
        /// </summary>
        static void Log(string sFormat, params object[] args)
        {
            //If we specified a log file then append the output.
            if (!String.IsNullOrEmpty(_args.sLogFile))
            {
                string sLogFormat = string.Format("{0} - {1}", DateTime.Now.ToString(), sFormat);

                StreamWriter writer = File.AppendText(_args.sLogFile);
                writer.WriteLine(sLogFormat,args);
                writer.Flush();
                writer.Close();
            }
            //STDOUT
            Console.WriteLine(sFormat, args);
        }

        static int Main(string[] args)
        {
            bool bParsed;
            try
            {
                // Only IndexOutOfRangeException (an option missing its value) and FormatException
                // (a non-numeric port) become usage errors; other exceptions from parsing leave
                // Main.
                bParsed = ParseArgs(args);
            }
            catch (Exception e) when (e is IndexOutOfRangeException || e is FormatException)
            {
                bParsed = false;
            }

            if (!bParsed)
            {
                PrintUsage();
                return -1;
            }

            int iRet = 0;
            try
            {

                // The MimeMessage constructor takes address lists, so the single sender is also
                // wrapped in a list.
                List<InternetAddress> fromAddresses = new List<InternetAddress>();

                // Parse From Addresses
                {
                    InternetAddress fromAddress;
                    if (InternetAddress.TryParse(_args.sSender, out fromAddress))
                    {
                        fromAddresses.Add(fromAddress);
                    }
                    else
                    {
                        // Thrown inside the outer try, so it is logged as an ERROR and Main
                        // returns -1 before any connection is made.
                        throw new Exception(string.Format("Failed to parse sender: {0}", _args.sSender));
                    }
                }

                // Parse Recipients
                List<InternetAddress> toAddresses = new List<InternetAddress>();

                foreach (string recipient in _args.aRecipients)
                {
                    InternetAddress toAddress;
                    // One recipient that fails to parse aborts the whole send; no message goes to
                    // the others.
                    if (InternetAddress.TryParse(recipient, out toAddress))
                    {
                        toAddresses.Add(toAddress);
                    }
                    else
                    {
                        throw new Exception(string.Format("Failed to parse recipient: {0}", recipient));
                    }
                }

                // Create message body      
                string body = _args.sBody;


                // Apply Signature
                if (!string.IsNullOrEmpty(_args.sSignaturePath) && File.Exists(_args.sSignaturePath))
                {
                    // A signature path that does not exist is skipped silently; a read error is
                    // only printed to the console, not logged, and the body is sent without the
                    // signature.
                    try
                    {
                        // Read in file
                        string signatureFileBody = File.ReadAllText(_args.sSignaturePath);
                        if (!string.IsNullOrEmpty(signatureFileBody))
                        {
                            // Starts from the body after the | replacement; the signature text
                            // itself gets no | replacement. For body "Hi" and signature "Bob" the
                            // result is "Hi<br>\r\nBob" in HTML mode or "Hi\r\nBob" in text mode.
                            StringBuilder newBody = new StringBuilder(_args.sBody);

                            if (_args.bHTML)
                            {
                                newBody.Append("<br>\r\n");
                            }
                            else
                            {
                                newBody.Append("\r\n");
                            }

                            newBody.Append(signatureFileBody);

                            // Update body
                            body = newBody.ToString();
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("An error occurred reading the signature file: " + _args.sSignaturePath + " message: " + ex.Message);
                    }
                }

                // Build body content
                var bodyBuilder = new BodyBuilder();
                // Only one of HtmlBody or TextBody is set, so the message carries a single body of
                // that type.
                if (_args.bHTML)
                {
                    bodyBuilder.HtmlBody = body;
                }
                else
                {
                    bodyBuilder.TextBody = body;
                }


                // Build Message
                var message = new MimeMessage(fromAddresses, toAddresses, _args.sSubject, bodyBuilder.ToMessageBody());
                

                using SmtpClient smtp = new SmtpClient();

                // SecureSocketOptions.Auto lets MailKit choose between SSL and STARTTLS from the
                // port and the server's capabilities.
                smtp.Connect(_args.sServer, _args.iPort, MailKit.Security.SecureSocketOptions.Auto);

                // Note: only needed if the SMTP server requires authentication
                if (smtp.AuthenticationMechanisms.Count > 0)
                {                
                    Console.WriteLine("INFO: AuthenticationMechanisms: {0}", string.Join(",",smtp.AuthenticationMechanisms));

                    // Without both -u and -pwd, the client sends unauthenticated even when
                    // mechanisms are offered; a server that requires authentication then fails in
                    // Send, and that failure is caught below.
                    if (!String.IsNullOrEmpty(_args.sUser) && !String.IsNullOrEmpty(_args.sPassword))
                        smtp.Authenticate(_args.sUser, _args.sPassword);
                }

                smtp.Send(message);
                // Disconnect(true) ends the session politely; the using declaration still disposes
                // the client if anything above throws.
                smtp.Disconnect(true);
              
            }
            catch(Exception e)
            {
                // A multi-line exception message is split so that each line gets its own ERROR
                // prefix, and its own timestamp in the log file. Each line is passed as an
                // argument rather than as the format string, so braces in the message do not break
                // formatting.
                foreach(var s in e.Message.Split('\n'))
                    Log("ERROR: {0}", s);
                iRet = -1;
            }

            return iRet;
        }
    }
}
