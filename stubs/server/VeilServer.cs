/*
 * Stand-in for the download server behind VeilSetup's BaseUrl, which cannot be reached from here.
 * It zips a client folder, splits the zip into parts in order, writes manifest.json (buildHash =
 * SHA-256 of the folder's runtime/veil.jar, parts = [{name, sha256}] in order) and serves those
 * files at http://127.0.0.1:PORT/downloads/ until it is stopped; a missing file answers 404.
 * Usage: VeilServer.exe CLIENT_DIR [PORT]   (PORT is 8765 by default)
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using System.Web.Script.Serialization;

public static class VeilServer
{
    public static void Main(string[] args)
    {
        int port = args.Length > 1 ? Int32.Parse(args[1]) : 8765;
        string served = Path.Combine(Path.GetTempPath(), "VeilServer_" + port);
        Publish(args[0], served);
        Serve(served, port);
        Console.WriteLine("http://127.0.0.1:" + port + "/downloads/");
        Thread.Sleep(Timeout.Infinite);
    }

    /// <summary>
    /// Zips the client folder and publishes it into outDir as parts with their manifest.
    /// </summary>
    public static void Publish(string clientDir, string outDir)
    {
        string zipPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".zip");
        ZipFile.CreateFromDirectory(clientDir, zipPath);
        Split(zipPath, Sha256(File.ReadAllBytes(Path.Combine(clientDir, "runtime", "veil.jar"))), outDir);
        File.Delete(zipPath);
    }

    /// <summary>
    /// Replaces outDir with the zip cut into three parts and manifest.json naming them in order.
    /// </summary>
    public static void Split(string zipPath, string buildHash, string outDir)
    {
        if (Directory.Exists(outDir)) Directory.Delete(outDir, true);
        Directory.CreateDirectory(outDir);
        byte[] zip = File.ReadAllBytes(zipPath);
        int size = (zip.Length + 2) / 3;
        List<object> parts = new List<object>();
        for (int i = 0; i * size < zip.Length; i++)
        {
            byte[] part = new byte[Math.Min(size, zip.Length - i * size)];
            Array.Copy(zip, i * size, part, 0, part.Length);
            string name = "veil-client.part" + (i + 1);
            File.WriteAllBytes(Path.Combine(outDir, name), part);
            parts.Add(new Dictionary<string, object> { { "name", name }, { "sha256", Sha256(part) } });
        }
        Dictionary<string, object> manifest = new Dictionary<string, object> { { "buildHash", buildHash }, { "parts", parts } };
        File.WriteAllText(Path.Combine(outDir, "manifest.json"), new JavaScriptSerializer().Serialize(manifest));
    }

    /// <summary>
    /// Answers each request under /downloads/ with the file of that name in dir, on a background
    /// thread, for as long as the process runs.
    /// </summary>
    public static void Serve(string dir, int port)
    {
        HttpListener listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/downloads/");
        listener.Start();
        new Thread(delegate()
        {
            while (true)
            {
                HttpListenerContext ctx = listener.GetContext();
                string file = Path.Combine(dir, Path.GetFileName(ctx.Request.Url.AbsolutePath));
                if (File.Exists(file))
                {
                    byte[] body = File.ReadAllBytes(file);
                    ctx.Response.ContentLength64 = body.Length;
                    ctx.Response.OutputStream.Write(body, 0, body.Length);
                }
                else
                    ctx.Response.StatusCode = 404;
                ctx.Response.Close();
            }
        }) { IsBackground = true }.Start();
    }

    private static string Sha256(byte[] data)
    {
        using (SHA256 sha = SHA256.Create())
            return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
    }
}
