// STAND-IN for the Pelsatec web service (Service_4_00.asmx), which is not in this repository: a
// small server that answers SOAP 1.1 (document/literal, namespace http://tempuri.org/) on
// 127.0.0.1, for the operations that the screen saver's proxy calls, and hands the work to
// SharedCode and MariaDB. Start: PelsatecService.exe <port>; settings in PelsatecService.exe.config.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml;
using MySql.Data.MySqlClient;

namespace PelsatecService
{
    public static class Program
    {
        private const string TEMPURI = "http://tempuri.org/";
        private const string SOAP = "http://schemas.xmlsoap.org/soap/envelope/";

        public static void Main(string[] args)
        {
            HttpListener listener = new HttpListener();
            string prefix = "http://127.0.0.1:" + int.Parse(args[0]) + "/";
            listener.Prefixes.Add(prefix);
            listener.Start();
            Console.WriteLine("Pelsatec web-service stand-in listening on " + prefix);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                ThreadPool.QueueUserWorkItem(delegate { Answer(context); });
            }
        }

        private static void Answer(HttpListenerContext context)
        {
            using (HttpListenerResponse response = context.Response)
            {
                // Mono's HttpListener drops idle kept-alive connections, which a client may be
                // reusing at that moment: each answer closes its connection instead.
                response.KeepAlive = false;
                XmlElement operation = null;
                try
                {
                    XmlDocument request = new XmlDocument();
                    request.Load(context.Request.InputStream);
                    XmlNamespaceManager ns = new XmlNamespaceManager(request.NameTable);
                    ns.AddNamespace("soap", SOAP);
                    operation = (XmlElement)request.SelectSingleNode("/soap:Envelope/soap:Body/*", ns);
                    Console.WriteLine(DateTime.Now + " " + operation.LocalName);
                    string result = Perform(operation);
                    if (result == null)
                    {
                        response.StatusCode = 202;
                        return;
                    }
                    Write(response, 200, "<" + operation.LocalName + "Response xmlns=\"" + TEMPURI + "\">" + result + "</" + operation.LocalName + "Response>");
                }
                catch (Exception e)
                {
                    Console.WriteLine(DateTime.Now + " fault: " + e.Message);
                    Write(response, 500, "<soap:Fault><faultcode>soap:Server</faultcode><faultstring>" + Escape(e.Message) + "</faultstring></soap:Fault>");
                }
            }
        }

        private static void Write(HttpListenerResponse response, int status, string body)
        {
            byte[] bytes = Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"" + SOAP + "\"><soap:Body>" + body + "</soap:Body></soap:Envelope>");
            response.StatusCode = status;
            response.ContentType = "text/xml; charset=utf-8";
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Runs one operation and gives the inner XML of its response, or null for a one-way call.
        /// </summary>
        private static string Perform(XmlElement operation)
        {
            ConversationKey key = new ConversationKey(Parameter(operation, "encryptedKey"));
            string name = operation.LocalName;
            if (name == "ServeInstaller")
                return "<ServeInstallerResult><Exe>" + Convert.ToBase64String(File.ReadAllBytes(Setting("InstallerFile"))) + "</Exe></ServeInstallerResult>";

            PelsatecUser user = new PelsatecUser().Find((string)key.Values["Account"]);
            if (name == "GetManifest")
                return GetManifest(key, user);
            if (user == null)
                throw new ApplicationException("Unknown account");
            switch (name)
            {
                case "ServePhoto":
                    return "<ServePhotoResult><Photo>" + Convert.ToBase64String(File.ReadAllBytes(ServedPhotoPath(Parameter(operation, "filename")))) + "</Photo></ServePhotoResult>";
                case "ReceivePhotoOneWay":
                    ReceivePhoto(user, operation);
                    return null;
                case "UpdatePhoto":
                    return "<UpdatePhotoResult>" + Change(user, Parameter(operation, "imageHash"), null, upload => upload.ClientPath = Parameter(operation, "clientPath")) + "</UpdatePhotoResult>";
                case "UpdatePhotoHash":
                    return "<UpdatePhotoHashResult>" + Change(user, Parameter(operation, "oldHash"), Parameter(operation, "clientPath"), upload => upload.ImageHash = Parameter(operation, "newHash")) + "</UpdatePhotoHashResult>";
            }
            throw new ApplicationException("Unknown operation " + name);
        }

        private static string GetManifest(ConversationKey key, PelsatecUser user)
        {
            if (user == null)
                user = PelsatecUser.RegisterNewServiceUser((string)key.Values["Account"]);
            if (!user.MachineOK((string)key.Values["Machine"]))
                throw new ApplicationException("This account is in use on another computer.");
            user.SSVersion = double.Parse((string)key.Values["Versions"], CultureInfo.InvariantCulture);
            user.DBSave();

            Upload uploads = new Upload();
            List<Photo> history = new List<Photo>();
            foreach (Upload upload in uploads.DBFind("WHERE UserID = ?userID", "ORDER BY UploadID", new MySqlParameter("?userID", user.UserID)))
            {
                Photo photo = upload.Convert(new renneTo.MySqlObject[] { upload })[0];
                photo.ClientPath = upload.ClientPath;
                history.Add(photo);
            }
            return "<GetManifestResult>" + Photos("PhotosIHave", new PhotoDB().CurrentPhotoSet(user.UserID)) + Photos("History", history.ToArray())
                + "<NewInstallerAvailable>" + (user.SSVersion < user.GetMaxSSVersion() ? "true" : "false") + "</NewInstallerAvailable></GetManifestResult>";
        }

        private static string ServedPhotoPath(string filename)
        {
            string[] parts = filename.Split('\\');
            Upload upload = new Upload().Find(int.Parse(parts[0]), parts[1]);
            upload.RepositoryPath = UploadFolder();
            return upload.FilePath;
        }

        private static void ReceivePhoto(PelsatecUser user, XmlElement operation)
        {
            Upload upload = new Upload();
            upload.RepositoryPath = UploadFolder();
            upload.UserID = user.UserID;
            upload.ClientPath = Parameter(operation, "clientPath");
            upload.Filename = upload.GetUniqueFileName(upload.RepositoryPath);
            File.WriteAllBytes(upload.FilePath, Convert.FromBase64String(Parameter(operation, "photo")));
            upload.ImageHash = Parameter(operation, "imageHash");
            string caption = Parameter(operation, "caption");
            upload.Description = caption != string.Empty ? caption : upload.DescriptionFromClientPath;
            upload.ByLine = Parameter(operation, "byLine");
            upload.UploadDate = DateTime.Now;
            upload.DBSave();
        }

        /// <summary>
        /// Changes the user's first upload with that hash (and that client path, when one is
        /// given); "true" when there was one.
        /// </summary>
        private static string Change(PelsatecUser user, string hash, string clientPath, Action<Upload> change)
        {
            string where = "WHERE UserID = ?userID AND ImageHash = ?hash" + (clientPath == null ? "" : " AND ClientPath = ?clientPath");
            Upload[] found = new Upload().DBFind(where, "ORDER BY UploadID", new MySqlParameter("?userID", user.UserID), new MySqlParameter("?hash", hash), new MySqlParameter("?clientPath", clientPath));
            if (found.Length == 0)
                return "false";
            change(found[0]);
            found[0].DBSave();
            return "true";
        }

        private static string Photos(string name, Photo[] photos)
        {
            StringBuilder xml = new StringBuilder("<" + name + ">");
            foreach (Photo photo in photos)
            {
                xml.Append("<Photo>");
                Element(xml, "ClientPath", photo.ClientPath);
                Element(xml, "Filename", photo.Filename);
                Element(xml, "From", photo.From);
                Element(xml, "By", photo.By);
                Element(xml, "ImageHash", photo.ImageHash);
                Element(xml, "Caption", photo.Caption);
                xml.Append("</Photo>");
            }
            return xml.Append("</" + name + ">").ToString();
        }

        private static void Element(StringBuilder xml, string name, string value)
        {
            if (value != null)
                xml.Append("<" + name + ">" + Escape(value) + "</" + name + ">");
        }

        private static string Parameter(XmlElement operation, string name)
        {
            foreach (XmlNode child in operation.ChildNodes)
                if (child.LocalName == name)
                    return child.InnerText;
            return string.Empty;
        }

        private static string Escape(string text)
        {
            return System.Security.SecurityElement.Escape(text);
        }

        private static string Setting(string name)
        {
            return Path.GetFullPath(ConfigurationManager.AppSettings[name]);
        }

        private static string UploadFolder()
        {
            return Setting("UploadFolder");
        }
    }
}
