// A stand-in for the parking-space (Posto) service that receives space states, for runs
// here, not the real thing: an HttpListener that prints each request's method, path and
// body on one line and answers 200 "OK". Runs until killed.
namespace PostoEndpoint
{
    using System;
    using System.IO;
    using System.Net;
    using System.Text;

    internal static class Program
    {
        private const string DefaultPrefix = "http://127.0.0.1:8700/spaces/";

        private static int Main(string[] args)
        {
            string prefix = args.Length > 0 ? args[0] : DefaultPrefix;
            if (args.Length > 1 || !prefix.StartsWith("http://") || !prefix.EndsWith("/"))
            {
                Console.WriteLine("usage: PostoEndpoint.exe [prefix]   (default " + DefaultPrefix + ", must end with '/')");
                return 2;
            }
            Console.SetOut(TextWriter.Synchronized(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true }));
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            Console.WriteLine("[posto] listening on " + prefix);
            while (true)
            {
                HttpListenerContext ctx = listener.GetContext();
                try
                {
                    string body;
                    using (StreamReader reader = new StreamReader(ctx.Request.InputStream, ctx.Request.ContentEncoding ?? Encoding.UTF8))
                    {
                        body = reader.ReadToEnd();
                    }
                    body = body.Replace("\r", "\\r").Replace("\n", "\\n");
                    Console.WriteLine("[posto] " + ctx.Request.HttpMethod + " " + ctx.Request.Url.PathAndQuery + " " + body);
                    byte[] ok = Encoding.UTF8.GetBytes("OK");
                    ctx.Response.StatusCode = 200;
                    ctx.Response.ContentType = "text/plain";
                    ctx.Response.ContentLength64 = ok.Length;
                    ctx.Response.OutputStream.Write(ok, 0, ok.Length);
                }
                catch (Exception e)
                {
                    Console.WriteLine("[posto] error: " + e.Message);
                }
                finally
                {
                    ctx.Response.Close();
                }
            }
        }
    }
}
