// Stand-in for the maker's release tool: it writes a folder's update.json, signed with
// private-key.xml, whose public half is the launcher's UpdatePublicKey.
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

public static class Publisher
{
    public static int Main(string[] args)
    {
        if (args.Length < 3)
        {
            Console.Error.WriteLine("uso: publisher.exe PASTA URL-BASE VERSAO [APAGAR ...]");
            return 2;
        }

        string folder = Path.GetFullPath(args[0]).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var files = Directory.GetFiles(folder, "*", SearchOption.AllDirectories)
            .Select(file => file.Substring(folder.Length).Replace(Path.DirectorySeparatorChar, '/'))
            .Where(path => path != "update.json")
            .OrderBy(path => path, StringComparer.Ordinal)
            .Select(path => new { path, sha256 = Sha256(folder + path), size = new FileInfo(folder + path).Length, url = args[1] + path })
            .ToList();
        JavaScriptSerializer serializer = new JavaScriptSerializer();
        string payload = serializer.Serialize(new { format = 1, version = args[2], files, delete = args.Skip(3).ToList() });
        using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
        {
            rsa.FromXmlString(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "private-key.xml")));
            string signature = Convert.ToBase64String(rsa.SignData(Encoding.UTF8.GetBytes(payload), "SHA256"));
            File.WriteAllText(folder + "update.json", serializer.Serialize(new { payload, signature }));
        }

        return 0;
    }

    private static string Sha256(string path)
    {
        using (SHA256 sha = SHA256.Create())
            return BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(path))).Replace("-", string.Empty).ToLowerInvariant();
    }
}
