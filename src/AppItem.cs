/*
 * A plain data holder for one application entry: a name, a file path and an On flag that starts as
 * true.
 */
#pragma warning disable CS0219
using System.IO;
using System.Runtime.CompilerServices;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.IO.Compression;
using NorviZa.Libs;


namespace NorviZa
{
    public class AppItem
    {
        public string Name = "";
        public string Path = "";
        public bool On = true;
    }
}
