/*
 * Sends one message from the command line: each argument is positional (parameters, to, cc, bcc,
 * subject, body, attachments), and the text returned by EnviarCorreo is printed.
 */
using System;

namespace solratra
{
    // ejemplo de uso: parametros, para, cc, cco, asunto, cuerpo, anexos
    class Program
    {
        static void Main(string[] args)
        {
            WMAIL mymail = new WMAIL();
            if (args.Length > 0) mymail.myparameters = args[0];
            // initmail runs once myparameters is set and before any message field is filled, the
            // same order the tests use.
            mymail.initmail();

            if (args.Length > 1) mymail.myto = args[1];
            if (args.Length > 2) mymail.mycc = args[2];
            if (args.Length > 3) mymail.mybcc = args[3];
            if (args.Length > 4) mymail.mysubject = args[4];
            if (args.Length > 5) mymail.mybody = args[5];
            if (args.Length > 6) mymail.myattach = args[6];

            Console.WriteLine(mymail.EnviarCorreo());
        }
    }
}
