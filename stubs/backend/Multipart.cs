// Part of the backend stand-in: reads a multipart/form-data body (the storage's form POST, the video host's upload).
using System;
using System.Collections.Generic;
using System.Text;

namespace pelroVo.StubBackend
{
    /// <summary>
    /// Splits a multipart/form-data body at its boundary and maps each part's name to its filename
    /// and bytes, keeping the first part of a repeated name. Of each part's headers, it reads only
    /// the name and filename parameters of Content-Disposition.
    /// </summary>
    static class Multipart
    {
        /// <summary>Form fields by name (first one wins): (file name or null, content).</summary>
        public static Dictionary<string, (string, byte[])> Parse(string pContentType, byte[] pBody)
        {
            var result = new Dictionary<string, (string, byte[])>();
            int b = (pContentType ?? "").IndexOf("boundary=", StringComparison.OrdinalIgnoreCase);
            if (b < 0) throw new Exception("Not a multipart body");
            byte[] delimiter = Encoding.ASCII.GetBytes("\r\n--" + pContentType.Substring(b + 9).Split(';')[0].Trim('"', ' '));
            byte[] body = new byte[pBody.Length + 2]; // the first delimiter has no leading CRLF: add one
            body[0] = (byte)'\r'; body[1] = (byte)'\n';
            Buffer.BlockCopy(pBody, 0, body, 2, pBody.Length);
            pBody = body;
            int pos = Index_Of(pBody, delimiter, 0);
            while (pos >= 0)
            {
                int start = pos + delimiter.Length;
                if (start + 1 < pBody.Length && pBody[start] == '-' && pBody[start + 1] == '-') break; // closing delimiter
                int headers_end = Index_Of(pBody, Encoding.ASCII.GetBytes("\r\n\r\n"), start);
                int next = Index_Of(pBody, delimiter, headers_end);
                if (headers_end < 0 || next < 0) throw new Exception("Truncated multipart body");
                string name = null, file_name = null;
                foreach (string line in Encoding.UTF8.GetString(pBody, start, headers_end - start).Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries))
                    if (line.StartsWith("Content-Disposition", StringComparison.OrdinalIgnoreCase))
                        foreach (string param in line.Split(';'))
                        {
                            string[] kv = param.Trim().Split(new[] { '=' }, 2);
                            if (kv.Length == 2 && kv[0] == "name") name = kv[1].Trim('"');
                            else if (kv.Length == 2 && kv[0] == "filename") file_name = kv[1].Trim('"');
                        }
                byte[] content = new byte[next - headers_end - 4];
                Buffer.BlockCopy(pBody, headers_end + 4, content, 0, content.Length);
                if (name != null && !result.ContainsKey(name)) result[name] = (file_name, content);
                pos = next;
            }
            return result;
        }

        static int Index_Of(byte[] pData, byte[] pPattern, int pFrom)
        {
            if (pFrom < 0) return -1;
            for (int i = pFrom; i <= pData.Length - pPattern.Length; i++)
            {
                int j = 0;
                while (j < pPattern.Length && pData[i + j] == pPattern[j]) j++;
                if (j == pPattern.Length) return i;
            }
            return -1;
        }
    }
}
