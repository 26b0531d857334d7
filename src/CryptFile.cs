using System.IO;
using System.Security.Cryptography;
using UnityEngine;

public class CryptFile
{
    /// <summary>
    /// Decrypts the whole stream with DES and returns the plaintext, read as text by a
    /// StreamReader.
    /// </summary>
    public static string DecryptData(Stream data, string sKey)
    {
        var DES = new DESCryptoServiceProvider();
        // sKey must encode to exactly eight ASCII bytes, as DES requires, and the same bytes serve
        // as both key and IV.
        DES.Key = System.Text.ASCIIEncoding.ASCII.GetBytes(sKey);
        DES.IV = System.Text.ASCIIEncoding.ASCII.GetBytes(sKey);
    	CryptoStream cs = null;
        cs = new CryptoStream(data, DES.CreateDecryptor(), CryptoStreamMode.Read);
    	StreamReader sr = new StreamReader(cs);
    	string str = sr.ReadToEnd();
    	return str;
    }
}
