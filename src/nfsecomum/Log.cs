/*
 * Appends a line prefixed with local time to nfse.log in the current directory, creating the file
 * when absent.
 */
using System;
using System.IO;

namespace nfsecomum
{
    public static class Log
    {
        public static void WriteLine(string linha)
        {
            File.AppendAllText("nfse.log", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + linha + Environment.NewLine);
        }
    }
}
