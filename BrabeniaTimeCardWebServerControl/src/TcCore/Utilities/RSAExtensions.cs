using System;
using System.Security.Cryptography;
using System.Text;

namespace TcCore.Utilities
{
    /// <summary>
    /// RSA keys as XML.
    /// </summary>
    public static class RSAExtensions
    {
        /// <summary>
        /// The key with all its private parts as XML (RSAKeyValue: Modulus, Exponent, P, Q, DP,
        /// DQ, InverseQ, D, each Base64), as the terminals and ToXmlString(true) write it.
        /// </summary>
        public static string ToCompleteXmlString(this RSA rsa)
        {
            RSAParameters p = rsa.ExportParameters(true);
            var xml = new StringBuilder("<RSAKeyValue>");
            void Add(string name, byte[] value) => xml.Append('<').Append(name).Append('>').Append(Convert.ToBase64String(value)).Append("</").Append(name).Append('>');
            Add("Modulus", p.Modulus);
            Add("Exponent", p.Exponent);
            Add("P", p.P);
            Add("Q", p.Q);
            Add("DP", p.DP);
            Add("DQ", p.DQ);
            Add("InverseQ", p.InverseQ);
            Add("D", p.D);
            return xml.Append("</RSAKeyValue>").ToString();
        }
    }
}
