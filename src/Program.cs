/*
 * Runs a program assembly named by the first command-line argument inside a new AppDomain and
 * hands it the remaining arguments. If loading or running it throws, a support page is opened in a
 * browser and the error is written both to a local log file and to a remote logging web service.
 * Opening the link tries the shell's default browser first, then an Internet Explorer COM object.
 */
using System;




using System.Diagnostics;

using System.Reflection;


using System.IO;



namespace SeasonVM

{
    static class Program

    {

        /// <summary>

        /// 应用程序的主入口点。

        /// </summary>

        [STAThread]

        static void Main(params string[] args)

        {

            // With no arguments, nothing runs and the process simply exits.
            if (args.Length != 0)
            {
              

                string s = args[0];

                try
                {
                    string cs = s;

                    // Any backslash marks a path; the working directory then moves to that folder
                    // so the assembly and its relative files resolve from there.
                    if (s.IndexOf("\\") >= 0)
                    {
                        Environment.CurrentDirectory = Path.GetDirectoryName(s);
                        cs = Path.GetFileName(s);

                    }



                    AppDomainSetup info = new AppDomainSetup();

                    // Assemblies the hosted program needs are also probed in the "System" folder
                    // under this launcher's base directory.
                    info.PrivateBinPath = System.IO.Path.Combine(System.AppDomain.

                                   CurrentDomain.BaseDirectory, "System");



                    // The domain takes the assembly's name without extension; for
                    // "C:\Apps\Tool.exe" it is "Tool", and the working directory has already moved
                    // to C:\Apps.
                    AppDomain domain = AppDomain.CreateDomain(Path.GetFileNameWithoutExtension(s), AppDomain.CurrentDomain.Evidence, info);





                    // The first argument is dropped, so {"C:\Apps\Tool.exe","x","y"} reaches the
                    // hosted program as {"x","y"}; with one argument it gets an empty array.
                    string[] newArgs = new string[args.Length - 1];

                    Array.Copy(args, 1, newArgs, 0, newArgs.Length);

                    // This call blocks until the hosted program's entry point returns, and any
                    // exception it throws lands in the catch below.
                    domain.ExecuteAssembly(cs, AppDomain.CurrentDomain.Evidence, newArgs);


                }

                catch (Exception e1)
                {

                   
                    // The browser failure is caught separately so the original load error below is
                    // still logged.
                    try
                    {
                        SeasonVM.Program.OpenLink("http://www.support-portal.example/service.aspx?ver=&mes=VMLoadFailure...");
                    }
                    catch (Exception e2)

                    {
                        
                         //打开浏览器失败


                        Program.Log("VM-IE打開失敗" + e2.ToString(),args);
                    }

                    Program.Log("程序出錯" + e1.ToString() + s,args);


                }



            }

          

        }


        private static void Log(string message, string[] args)
        {

           LogFile(message);


            // The second command-line argument, when present, doubles as the base URL of the log
            // service, so in the example above "x" would be used; with null or shorter args the
            // default portal is used.
            string web = (args != null && args.Length > 1) ? args[1] : "http://www.support-portal.example/";
            LogWeb(message, web);


        }

        private static void LogFile(string message)
        {

            try
            {
                string p = System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "VMDotNet.log");

                // Write errors are swallowed so logging can never stop the launcher.
                System.IO.File.AppendAllText(p, "[" + DateTime.Now.ToString() + "] " + message + "\r\n");
            }
            catch
            { 
            
            }

        }

        private static void LogWeb(string message,string web)
        {
            if (!string.IsNullOrEmpty(web))
            {
                // Messages over 420 characters are cut to 380; those of 421 to 420 characters pass
                // whole. The text is URL-encoded so spaces, '&' and '#' reach the server intact.
                string message2 = message.Length > 420 ? message.Substring(0, 380) : message;

                // The service path is appended directly to the base URL, so that base needs a
                // trailing slash.
                string url = web + string.Format("webservice.asmx/WriteSeasonLog?type={0}&state={1}&authKey={2}&message=VM:{3}", "Error", "", "", System.Net.WebUtility.UrlEncode(message2));

                try
                {
                    GetWebService(url);
                }
                catch (Exception ex)
                {
                    LogFile("網絡訪問失敗, Url:" + url + " ex:" + ex.ToString());

                }

            }
        }


        /// <summary>
        /// If the default browser throws, the failure is logged with null args, which sends it to
        /// the default portal, and Internet Explorer is tried next.
        /// </summary>
        public static void OpenLink(string link)
        {
            try
            {

                OpenLinkInDefaultBrowser(link);
              

            }
            catch (Exception e)
            {
                Log("VM-IE-Process打開失敗" + e.ToString(), null);

               try{
                    OpenLinkInInternetExplorer(link);
                }
                catch (Exception e2)
                {
                    Log("VM-IE-InvokeMember打開失敗"+e2.ToString(), null);
                    
                }

            }
        }
        //IE window.external打開，起始是IE對象
        public static void OpenLinkInInternetExplorer(string link)
        {
            // Late binding through the ProgID avoids a compile-time reference to the browser's COM
            // library.
            System.Type type = System.Type.GetTypeFromProgID("InternetExplorer.Application");

            object IE = System.Activator.CreateInstance(type);

            // The window must be made visible, or Internet Explorer navigates in a hidden
            // instance.
            type.InvokeMember("Visible", BindingFlags.SetProperty, null, IE, new object[] { true });

            type.InvokeMember("Navigate2", BindingFlags.InvokeMethod, null, IE, new object[] { link });

        }


        //默認瀏覽器打開，無法監控
        public static void OpenLinkInDefaultBrowser(string link)
        {
            
        
         // With shell execute, a URL string opens in whatever handler the system has registered
         // for it.
         System.Diagnostics.ProcessStartInfo startInfo = new System.Diagnostics.ProcessStartInfo(link);

         startInfo.WindowStyle = ProcessWindowStyle.Minimized;

         startInfo.UseShellExecute = true;//必需設置為true

         System.Diagnostics.Process.Start(startInfo);

            
        }

        public static void GetWebService(string strURL)
        {

            // The response is not read, only closed so its connection is freed for the next call.
            System.Net.WebRequest.Create(strURL).GetResponse().Close();

        }



    }

}
