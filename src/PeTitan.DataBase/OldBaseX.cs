using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace PeTitan.DataBase
{
    /// <summary>
    /// Client of a BaseX 9 server over its TCP client/server protocol. Every string travels as
    /// UTF-8 ended by a 0 byte; a failing command or query throws with the server's message.
    /// </summary>
    public class OldBaseX
    {
        #region Private datamembers
        private BufferedStream Channel = null;
        #endregion

        /// <summary>
        /// Connects and logs in; throws when the server can't be reached or refuses the login.
        /// </summary>
        public OldBaseX(String host, int port, String user, String password)
        {
            Channel = new BufferedStream(new TcpClient(host, port).GetStream());
            // The server greets with "realm:nonce" and expects
            // md5hex(md5hex(user:realm:password) + nonce) after the user name.
            String greeting = Receive();
            int colon = greeting.LastIndexOf(':');
            String realm = greeting.Substring(0, colon), nonce = greeting.Substring(colon + 1);
            Send(-1, user);
            Send(-1, Md5Hex(Md5Hex(user + ":" + realm + ":" + password) + nonce));
            if (ReadByte() != 0)
            {
                Channel.Dispose();
                throw new Exception("Access denied for user " + user + ".");
            }
        }

        #region Commands and queries
        /// <summary>
        /// Runs a database command such as "open AT3DB" and returns its result.
        /// </summary>
        public String Command(String command)
        {
            Send(-1, command);
            String result = Receive();
            String info = Receive();
            if (ReadByte() != 0)
                throw new Exception(info);
            return result;
        }

        /// <summary>
        /// Runs an XQuery, updates included, exactly as given, and returns its items one string
        /// each.
        /// </summary>
        public List<String> Query(String query)
        {
            Send(0, query);
            String id = Receive();
            CheckStatus();
            try
            {
                Send(4, id);
                List<String> items = new List<String>();
                // Each item comes behind a non-zero type byte; a 0 byte closes the list.
                while (ReadByte() != 0)
                    items.Add(Receive());
                CheckStatus();
                return items;
            }
            finally
            {
                Send(2, id);
                Receive();
                CheckStatus();
            }
        }

        /// <summary>
        /// Arguments are formatted with String.Format, so literal braces in a query must be
        /// doubled.
        /// </summary>
        public List<String> Query(String format, params object[] args)
        {
            return Query(String.Format(format, args));
        }

        public int QueryResultCount(String query)
        {
            return Query(query).Count;
        }

        public int QueryResultCount(String format, params object[] args)
        {
            return Query(format, args).Count;
        }

        public List<String> QueryToStr(String query)
        {
            return Query(query);
        }
        #endregion

        #region Protocol
        /// <summary>
        /// Sends the code byte of a query request (none when negative), then the string and its
        /// closing 0 byte.
        /// </summary>
        private void Send(int code, String text)
        {
            if (code >= 0)
                Channel.WriteByte((byte)code);
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            Channel.Write(bytes, 0, bytes.Length);
            Channel.WriteByte(0);
            Channel.Flush();
        }

        /// <summary>
        /// Reads a string up to its 0 byte; the server escapes 0 and 255 bytes inside it with 255.
        /// </summary>
        private String Receive()
        {
            MemoryStream text = new MemoryStream();
            for (int b = ReadByte(); b != 0; b = ReadByte())
                text.WriteByte((byte)(b == 255 ? ReadByte() : b));
            return Encoding.UTF8.GetString(text.ToArray());
        }

        /// <summary>
        /// Reads the status byte that closes a query response: 0 is success, anything else is
        /// followed by the error message.
        /// </summary>
        private void CheckStatus()
        {
            if (ReadByte() != 0)
                throw new Exception(Receive());
        }

        private int ReadByte()
        {
            int b = Channel.ReadByte();
            if (b < 0)
                throw new IOException("Connection closed by the server.");
            return b;
        }

        private static String Md5Hex(String text)
        {
            using (MD5 md5 = MD5.Create())
                return BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "").ToLowerInvariant();
        }
        #endregion
    }
}
