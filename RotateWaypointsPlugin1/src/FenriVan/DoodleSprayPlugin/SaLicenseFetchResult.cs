/*
 * Carries the outcome of a fetch as plain mutable fields: a success flag, an HTTP status code,
 * error text, two file paths, the raw response body and a written flag.
 */
using GMap.NET;
using GMap.NET.WindowsForms;
using GMap.NET.WindowsForms.Markers;
using MissionPlanner;
using MissionPlanner.Plugin;
using MissionPlanner.Controls;
using MissionPlanner.Maps;
using System.CodeDom.Compiler;
using System.Security.Cryptography;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Numerics;
using System.Windows.Forms;
using ILGPU;
using ILGPU.Runtime;
using ILGPU.Runtime.CPU;
using MissionPlanner.ArduPilot;
using MissionPlanner.Utilities;
using System.Xml.XPath;
using MissionPlanner.GCSViews;

namespace FenriVan.DoodleSprayPlugin
{
    internal sealed class SaLicenseFetchResult
    {
        public bool Ok;
        public int StatusCode;
        public string Error;
        public string LicensePath;
        public string PublicKeyPath;
        public string ResponseBody;
        public bool LicenseWritten;

        public bool IsUnauthorized
        {
            // Computed from StatusCode on each read, so it is true only for 401; a StatusCode left
            // at its default 0 reads as false.
            get { return StatusCode == 401; }
        }
    }
}
