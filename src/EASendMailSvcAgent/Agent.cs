using System;
using System.Text;

namespace EASendMailSvcAgent
{
    public class Agent
    {
        /// <summary>
        /// Order matters: the service speaks first, so its greeting must be read before any command
        /// is written, or the later replies fall out of step.
        /// </summary>
        public void Send(String instance, byte[] data)
        {
            PipeClient pipeClient = new PipeClient();
            PipeClient.PipeMessage msgRespond;

            // connecting to the service pipe
            pipeClient.Connect();

            // The pipe is closed however the exchange ends, a refused instance included.
            try
            {
                msgRespond = pipeClient.ReceiveMessage();

                // Checking target instance name at first
                if (instance != null && instance.Length > 0)
                {
                    pipeClient.SendCommand(instance);
                    msgRespond = pipeClient.ReceiveMessage();

                    // The check works by searching the reply text for a looked-up marker; its presence
                    // means the instance is unusable and nothing is sent.
                    if (msgRespond.Body.IndexOf(StringResources.Lookup(27097)) != -1)
                        throw new Exception(StringResources.Lookup(27080));
                }

                // send the email data
                pipeClient.SendData(data);

                msgRespond = pipeClient.ReceiveMessage();

                // The service's reply is echoed back unchanged except for its kind, which serves as
                // the acknowledgement before disconnecting.
                msgRespond.Header.Kind = PipeClient.CommandKind.Text;
                pipeClient.SendMessage(msgRespond);
            }
            finally
            {
                // disconnect from the pipe
                pipeClient.Disconnect();
            }
        }

        public void Send(String instance, String base64Data)
        {
            // Decoding is two-pass: a call with a null buffer only returns the size, then the
            // second call fills a buffer of exactly that size.
            byte[] sourceBytes = Encoding.UTF8.GetBytes(base64Data);
            byte[] targetBytes = null;
            int nLen;

            nLen = FromBase64ForUnicode(sourceBytes, ref targetBytes);            

            // Zero means fewer than 3 base64 characters were found, so there is nothing to send.
            if (nLen == 0)
                throw new Exception(StringResources.Lookup(26930));

            targetBytes = new byte[nLen];

            FromBase64ForUnicode(sourceBytes, ref targetBytes);

            Send(instance, targetBytes);
        }

        //  decoding from base64 data to unicode    
        private static int FromBase64ForUnicode(byte[] charsToDecode, ref byte[] resultData)
        {
            byte[] base64CodeArray;
            byte[] decodedSet;
            byte[] thisSet;
            int nRetLen;
            int nLen;
            int i;
            int j;

            decodedSet = new byte[3];

            if (charsToDecode.Length < 3)
            {
                return 0;
            }

            base64CodeArray = null;
            // Counting pass; the second call below copies the kept characters into a buffer of
            // that length, rounded up to whole groups of four.
            nLen = CalcBase64BytesFromUnicodeChars(charsToDecode, ref base64CodeArray);

            if (nLen < 3)
            {
                return 0;
            }

            base64CodeArray = new byte[(nLen + 3) / 4 * 4];

            nLen = CalcBase64BytesFromUnicodeChars(charsToDecode, ref base64CodeArray);

            // Unpadded text is completed with '=' to a whole last group of four.
            for (; nLen % 4 != 0; nLen++)
                base64CodeArray[nLen] = (byte)'=';

            // figure out exactly how many bytes the set will occupy
            for (j = 0; base64CodeArray[nLen - j - 1] == '='; j++)
            { }

            // Padding removes bytes from the last group: "TWE=" gives nLen 4 and j 1, so 4 * 3 / 4
            // - 1 = 2 bytes.
            nRetLen = nLen * 3 / 4 - j;

            if (resultData == null)
            {
                // just return the length of decoding data
                return nRetLen;
            }

            int index = 0;
            int targetIndex = 0;
            thisSet = new byte[4];

            // All groups but the last are copied whole; the last is handled below because padding
            // shortens it.
            for (i = 0; i < nLen / 4 - 1; i++)
            {
                // each set of 4 characters becomes 3 bytes
                Buffer.BlockCopy(base64CodeArray, index, thisSet, 0, 4);
                CalcFromBaseCode(thisSet, decodedSet);
                index += 4;

                // save the sets together
                Buffer.BlockCopy(decodedSet, 0, resultData, targetIndex, 3);
                targetIndex += 3;
            }

            // deal with the final available set of 4 bytes
            thisSet = new byte[4];
            Buffer.BlockCopy(base64CodeArray, index, thisSet, 0, 4);
            CalcFromBaseCode(thisSet, decodedSet);

            // Only 3 - j bytes of the last group are real data; the rest came from '=' padding.
            for (i = 0; i < (3 - j); i++)
                resultData[i + targetIndex] = decodedSet[i];

            return nRetLen;
        }

        /// <summary>
        /// Packs four 6-bit values into 24 bits, high character first. "TWFu" gives 0x4D616E,
        /// written out as 0x4D, 0x61, 0x6E.
        /// </summary>
        private static void CalcFromBaseCode(byte[] bytesToDecode, byte[] receiver)
        {
            uint holding = 0;
            int i;

            // each four character set is decoded into three bytes
            for (i = 0; i < 4; i++)
            {
                holding <<= 6;

                if (bytesToDecode[i] >= 'A' && bytesToDecode[i] <= 'Z')
                    holding += bytesToDecode[i] - (uint)'A';
                else if (bytesToDecode[i] >= 'a' && bytesToDecode[i] <= 'z')
                    holding += (bytesToDecode[i] - (uint)'a' + 26);
                else if (bytesToDecode[i] >= '0' && bytesToDecode[i] <= '9')
                    holding += (bytesToDecode[i] - (uint)'0' + 52);
                else if (bytesToDecode[i] == '+')
                    holding += 62;
                else if (bytesToDecode[i] == '/')
                    holding += 63;
            }

            receiver[2] = (byte)(holding & 0xFF);
            holding >>= 8;
            receiver[1] = (byte)(holding & 0xFF);
            holding >>= 8;
            receiver[0] = (byte)(holding & 0xFF);
        }

        /// <summary>
        /// With a null returnBuffer this only counts; otherwise returnBuffer must hold at least the
        /// counted number of bytes.
        /// </summary>
        private static int CalcBase64BytesFromUnicodeChars(
            byte[] charsToDecode, ref byte[] returnBuffer)
        {
            int nLen = charsToDecode.Length;
            int i;
            int k;
            int nKeepByteNumber;

            k = 0;

            for (i = 0; i < nLen; i++)
            {
                nKeepByteNumber = charsToDecode[i];

                if ((nKeepByteNumber >= 65 && nKeepByteNumber <= 90) ||
                    (nKeepByteNumber >= 97 && nKeepByteNumber <= 122) ||
                    (nKeepByteNumber >= 48 && nKeepByteNumber <= 57) ||
                    nKeepByteNumber == '+' || nKeepByteNumber == '/' || nKeepByteNumber == '=')
                {
                    if (null != returnBuffer)
                        returnBuffer[k] = (byte)nKeepByteNumber;

                    k++;
                }
            }

            return k;
        }
        
    }
}
