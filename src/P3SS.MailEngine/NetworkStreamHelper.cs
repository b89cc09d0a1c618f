/*
 * Line-based text exchange over a stream, used by the POP3 and SMTP clients: Write sends UTF-8,
 * Read collects chunks until the text ends with CRLF or a read returns no bytes, ReadUntil repeats
 * Read until the gathered text ends with a given terminator, and WriteCommand appends CRLF, sends,
 * then reads the reply with one or the other.
 */
using System;
using System.Net.Sockets;
using System.IO;

namespace P3SS.MailEngine
{
    public static class NetworkStreamHelper
    {

        private const int BUFFER_SIZE = 1024;

        public static string WriteCommand(this Stream myStream, string inData)
        {
            string returnValue = "";

            Write(myStream, inData + "\r\n");
            returnValue = Read(myStream);

            return returnValue;
        }

        /// <summary>
        /// Callers pass "\r\n.\r\n" here for multi-line POP3 replies.
        /// </summary>
        public static string WriteCommand(this Stream myStream, string inData, string condition)
        {
            string returnValue = "";

            Write(myStream, inData + "\r\n");
            returnValue = ReadUntil(myStream, condition);

            return returnValue;
        }

        public static void Write(this Stream myStream, string inData)
        {
            byte[] bytesToSend = System.Text.Encoding.UTF8.GetBytes(inData);
            myStream.Write(bytesToSend, 0, bytesToSend.Length);
        }

        public static string Read(this Stream myStream)
        {
            string returnValue = "";
            byte[] buffer = new byte[BUFFER_SIZE];
            int numberOfBytesRead = 0;
            //UTF-8, as Write sends; the decoder keeps a character split between two reads
            System.Text.Decoder decoder = System.Text.Encoding.UTF8.GetDecoder();
            char[] characters = new char[BUFFER_SIZE + 1];

            do
            {
                // One Read can stop early when a chunk happens to end in CRLF in the middle of a
                // reply; ReadUntil covers that for multi-line replies.
                numberOfBytesRead = myStream.Read(buffer, 0, BUFFER_SIZE);
                returnValue += new string(characters, 0, decoder.GetChars(buffer, 0, numberOfBytesRead, characters, 0));
            } while (numberOfBytesRead > 0 && !returnValue.EndsWith("\r\n"));

            return returnValue;
        }

        public static string ReadUntil(this Stream myStream, string condition)
        {
            string returnValue = "";
            string received;

            do
            {
                // An empty Read means the stream returned no bytes, so the loop stops even if the
                // terminator never arrived.
                received = Read(myStream);
                returnValue += received;
            } while (received != "" && !returnValue.EndsWith(condition));

            return returnValue;
        }
    }
}
