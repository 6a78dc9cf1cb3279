// Stand-in for the support portal's log web service (webservice.asmx/WriteSeasonLog), which can't be had here.
using System;
using System.Net;

namespace LogServer
{
    static class Program
    {
        // LogServer.exe http://127.0.0.1:8080/ : listens on that prefix and writes each WriteSeasonLog call to standard output.
        static void Main(string[] args)
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(args[0]);
            listener.Start();
            string path = new Uri(args[0]).AbsolutePath + "webservice.asmx/WriteSeasonLog";
            Console.WriteLine("LogServer listening on " + args[0]);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                HttpListenerRequest request = context.Request;
                if (request.HttpMethod == "GET" && request.Url.AbsolutePath == path)
                {
                    Console.WriteLine("WriteSeasonLog type={0} state={1} authKey={2} message={3}", request.QueryString["type"],
                        request.QueryString["state"], request.QueryString["authKey"], request.QueryString["message"]);
                }
                else
                {
                    context.Response.StatusCode = 404;
                }
                context.Response.Close();
            }
        }
    }
}
