// The example host, doing SharePoint's part for the example: serves one GET request of a page of the site
// folder (the parent of this exe's folder) through Mono's ASP.NET and prints the HTML.
// Usage: mono example/bin/Example.exe [page [query]]
using System;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Web;
using System.Web.Hosting;
using System.Web.UI;
using System.Web.UI.WebControls.WebParts;

namespace Example
{
    public class Host : MarshalByRefObject
    {
        public static void Main(string[] args)
        {
            string site = Path.GetDirectoryName(Path.GetDirectoryName(Path.GetFullPath(typeof(Host).Assembly.Location)));
            Host host = (Host)ApplicationHost.CreateApplicationHost(typeof(Host), "/", site);
            Console.Write(host.Get(args.Length > 0 ? args[0] : "Default.aspx", args.Length > 1 ? args[1] : ""));
        }

        public string Get(string page, string query)
        {
            StringWriter output = new StringWriter();
            Request request = new Request(page, query, output);
            HttpRuntime.ProcessRequest(request);
            request.Done.WaitOne();
            return output.ToString();
        }

        private class Request : SimpleWorkerRequest
        {
            public readonly ManualResetEvent Done = new ManualResetEvent(false);

            public Request(string page, string query, TextWriter output) : base(page, query, output)
            {
            }

            public override void EndOfRequest()
            {
                base.EndOfRequest();
                Done.Set();
            }
        }
    }

    // Stands in for a filter web part: the page connects it to the welcome web part's consumer connection point.
    public class FilterProvider : Control, IWebPartField
    {
        public string Value { get; set; }

        public PropertyDescriptor Schema
        {
            get { return TypeDescriptor.GetProperties(this)["Value"]; }
        }

        public void GetFieldValue(FieldCallback callback)
        {
            callback(Value);
        }
    }
}
