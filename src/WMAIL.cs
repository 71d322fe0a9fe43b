/*
 * Sends an email over SMTP as a COM+ serviced component, using connection settings kept as Base64
 * text in a file in the working directory. A caller sets myparameters (needed only when the file
 * does not exist yet) and calls initmail, which creates or reads that file and splits it into
 * server, sender, credentials, port and SSL flag. The caller then fills the public recipient,
 * subject, body and attachment fields and calls EnviarCorreo. EnviarCorreo records each caught
 * problem as text and returns it, so an empty result means nothing was recorded.
 */
using System;
using System.Net;
using System.Net.Mail;
using System.EnterpriseServices;

namespace solratra
{
    /// <summary>
    /// Each activation of the component runs in its own new COM+ transaction; the class has no
    /// explicit commit or abort.
    /// </summary>
    [Transaction(TransactionOption.RequiresNew)]
    public class WMAIL : ServicedComponent
    {
        #region declarations
        private string myserver = "";
        private string myfrom = "";
        private string myfromtext = "";
        private string myuser = "";
        private string mypsw = "";
        private int myport = 25;
        private bool myssl = false;

        /// <summary>
        /// Holds the fields of the last decoded settings string, in the order server;from;display
        /// name;user;password;port;ssl.
        /// </summary>
        private string[] strArray;

        /// <summary>
        /// Set only at the end of initmail; EnviarCorreo refuses to send while it is false.
        /// </summary>
        private bool initwmail = false;
        private string parameters = "";
        /// <summary>
        /// Collects the error text of one EnviarCorreo call and is cleared at its start.
        /// </summary>
        private string creturn = "";
        private string CRLF = Environment.NewLine;

        
        /// <summary>
        /// Each recipient field takes one address or several separated by ';'; empty pieces, such
        /// as the one after a trailing ';', are skipped.
        /// </summary>
        public string myto="";
        public string mycc = "";
        public string mybcc= "";
        public string mybody="";
        public string mysubject="";

        // archivos a anexar
        public string myattach = "";

        // en caso necesario genero un archivo de configuracion externo
        public string myparameters = "";

        #endregion

        #region Methods
        public void initmail()
        {
            // An existing file wins, so a changed myparameters has no effect until the file is
            // deleted.
            if (!System.IO.File.Exists(".\\twmail.conf"))
            {
                System.IO.StreamWriter smySave;
                // fabricamos el archivo de propiedades

                smySave=new System.IO.StreamWriter(".\\twmail.conf");
                // WriteLine adds a line break after the Base64 text, and Convert.FromBase64String
                // skips white space, so reading it back still works.
                smySave.WriteLine(Encriptar(myparameters));
                smySave.Close();
            }

            System.IO.StreamReader myfile=new System.IO.StreamReader(".\\twmail.conf");
            try
            {
                parameters=DesEncriptar(myfile.ReadToEnd());
            }
            finally
            {
                myfile.Close();
            }

            myssl=false;
            // Example: "srv;from;;usr;pwd;587;true" gives server "srv", an empty display name that
            // the from value then replaces, port 587 and SSL on. Fields missing from a shorter
            // string keep their earlier values, and only myssl is reset first.
            strArray = parameters.Split(";".ToCharArray());
            myserver=strArray[0];

            if (strArray.Length>1) myfrom=strArray[1];
            if (strArray.Length>2) myfromtext=strArray[2];
            if (string.IsNullOrEmpty(myfromtext)) myfromtext=myfrom;

            if (strArray.Length>3) myuser=strArray[3];
            if (strArray.Length>4) mypsw=strArray[4];
            // A non-numeric port or one above 32767 throws here, and initwmail stays unchanged.
            if (strArray.Length>5) myport=Convert.ToInt16(strArray[5]);
            // Only the exact lowercase "true" turns SSL on.
            if (strArray.Length>6) { if (strArray[6]=="true") myssl=true; }

            initwmail=true;
        }

        public string EnviarCorreo()
        {
            creturn="";
	        if (!(initwmail))
	        {
		        creturn=creturn+"No ha iniciado WMail";
		        return creturn;
	        }

	        if (string.IsNullOrEmpty(myto))
	        {
		        creturn=creturn+"No se han definido cuentas para envio del correo"; 
                return creturn;
	        }

	        // Defaults are written back into the public fields, so they persist for later sends
	        // from the same instance.
	        if (string.IsNullOrEmpty(mysubject))
	        {
		        mysubject= "Enviado desde WMail - NORVOVO";
	        }

	        if (string.IsNullOrEmpty(mybody))
	        {
		        mybody= "Presentamos nuestra herramienta de uso libre para envío de correos electrónicos" + CRLF;
		        mybody= mybody + "nuestros correos: soporte@wmail.example" + CRLF;
	        }
	
	        MailMessage mmessage= new MailMessage();
            string mylfrom;
            
            // Failures for single addresses are caught inside the loop so the remaining addresses
            // are still added; the outer catch handles the case without ';'.
            try
	        {
		        if (myto.IndexOf(";")>-1)
		        {
			        string[] stremail=myto.Split(";".ToCharArray());

                    for (int contador = 0; contador < stremail.Length; contador++)
                    {
                        mylfrom = stremail[contador];
                        if (!string.IsNullOrEmpty(mylfrom))
                        {
                            try
                            {
                                mmessage.To.Add(mylfrom);
                            }
                            catch (Exception ex) { creturn=creturn+mylfrom+": "+ex.Message+CRLF; }
                        }
                    }
		        }
		        else
		            mmessage.To.Add(myto);
	        }	
            catch (Exception ex)
	        {
                creturn=creturn+myto+": "+ex.Message+CRLF;
	        }

            // Sending goes ahead even when recipient errors were recorded, and they are returned
            // together with any send error.
            mmessage.Subject=mysubject;
	        mmessage.SubjectEncoding=System.Text.Encoding.UTF8;

	        try
	        {
		        if (!string.IsNullOrEmpty(mycc))
		        {
			        if (mycc.IndexOf(";")>-1)
			        {
				        string [] stremail=mycc.Split(";".ToCharArray());

                        for (int contador = 0; contador < stremail.Length; contador++)
                        {
                            mylfrom = stremail[contador];
                            if (!string.IsNullOrEmpty(mylfrom))
                            {
                                try
                                {
                                    mmessage.CC.Add(mylfrom);
                                }
                                catch (Exception ex) { creturn=creturn+mylfrom+": "+ex.Message+CRLF; }
                            }
                        }
			        }
			        else
			            mmessage.CC.Add(mycc);
		        }
	        }
	        catch (Exception ex)
	        {
		        creturn=creturn+mycc+": "+ex.Message+CRLF;
	        }

	        try
            {
                if (!string.IsNullOrEmpty(mybcc))
		        {
			        if (mybcc.IndexOf(";")>-1)
			        {
				        string [] stremail=mybcc.Split(";".ToCharArray());

                        for (int contador = 0; contador < stremail.Length; contador++)
                        {
                            mylfrom = stremail[contador];
                            if (!string.IsNullOrEmpty(mylfrom))
                            {
                                try
                                {
                                    mmessage.Bcc.Add(mylfrom);
                                }
                                catch (Exception ex) { creturn=creturn+mylfrom+": "+ex.Message+CRLF; }
                            }
                        }
			        }
			        else
			            mmessage.Bcc.Add(mybcc);
		        }
	        }
	        catch (Exception ex)
	        {
		        creturn=creturn+mybcc+": "+ex.Message+CRLF;
	        }
	        
	        if (!string.IsNullOrEmpty(myattach))
	        {
		        try	
		        {
			        if (myattach.IndexOf(";")>-1)
			        {
				        string [] stremail=myattach.Split(";".ToCharArray());

                        for (int contador = 0; contador < stremail.Length; contador++)
                        {
                            mylfrom = stremail[contador];
				            if (!string.IsNullOrEmpty(mylfrom))	
				            {
					            try
					            {
						            // Attachment opens the file by path; if it fails, the error is
						            // recorded and only that file is skipped.
						            Attachment mattach = new Attachment(mylfrom);
						            mmessage.Attachments.Add(mattach);
					            }
					            catch (Exception ex) { creturn=creturn+mylfrom+": "+ex.Message+CRLF; }
				            }	        
                        }
			        }
			        else
			        {
				        Attachment mattach1 =new Attachment(myattach);
				        mmessage.Attachments.Add(mattach1);
			        }
		        }
		        catch (Exception ex)
		        {
			        creturn=creturn+myattach+": "+ex.Message+CRLF;
		        }
	        }
			
	        mmessage.Body= mybody;
	        mmessage.BodyEncoding=System.Text.Encoding.UTF8;
	        mmessage.IsBodyHtml=false;

            // Treats the body as HTML when any marker appears at an index above 0, ignoring case.
            // For example, "Hi<br>" finds "<BR>" at index 2 and switches to HTML. A marker found
            // only at index 0 does not count.
            if (mybody.ToUpper().IndexOf("<BR>")>0
                |mybody.ToUpper().IndexOf("STRONG")>0
                |mybody.ToUpper().IndexOf("BODY")>0
                |mybody.ToUpper().IndexOf("CAPTION")>0
                |mybody.ToUpper().IndexOf("FORM")>0
                |mybody.ToUpper().IndexOf("HTML")>0) mmessage.IsBodyHtml=true;
	        
	        // Nothing catches an exception from MailAddress here, so an empty or malformed sender
	        // reaches the caller.
	        mmessage.From = new MailAddress(myfrom, myfromtext);
	        SmtpClient client=new SmtpClient();
	        // Credentials are set on every send, even when user and password are empty.
	        client.Credentials=new NetworkCredential(myuser,mypsw);
	        client.Port=myport;
	        client.EnableSsl=myssl;
	        client.Host=myserver;

            // An SmtpException adds its message, source and status code as three lines. An
            // InvalidOperationException adds only its message. Any other exception type
            // propagates, and the Dispose calls below are then not reached.
            try
	        {
                client.Send(mmessage);
	        }			
	        catch (SmtpException ex)
	        {
		        creturn=creturn+ex.Message+CRLF;
                creturn = creturn + ex.Source + CRLF;
                creturn = creturn + ex.StatusCode + CRLF;
	        }
	        catch (InvalidOperationException ex)
	        {
		        creturn=creturn+ex.Message+CRLF;
	        }

            mmessage.Dispose();
            client.Dispose();
            // An empty string means no error was recorded.
            return creturn;
        }

        /// <summary>
        /// Stores the text as Base64 of its UTF-16 bytes. DesEncriptar reverses exactly this step,
        /// so the two must change together.
        /// </summary>
        private string Encriptar(string _cadenaAencriptar)
        {
            string result = string.Empty;
            byte[] encryted = System.Text.Encoding.Unicode.GetBytes(_cadenaAencriptar);
            result = Convert.ToBase64String(encryted);
            return result;
        }

        /// <summary>
        /// Metodo para desencriptar un string
        /// </summary>
        private string DesEncriptar(string _cadenaAdesencriptar)
        {
            string result = string.Empty;
            // Text in the file that is not valid Base64 throws a FormatException out of initmail.
            byte[] decryted = Convert.FromBase64String(_cadenaAdesencriptar);
            result = System.Text.Encoding.Unicode.GetString(decryted);
            return result;
        }

        #endregion
    }
}
