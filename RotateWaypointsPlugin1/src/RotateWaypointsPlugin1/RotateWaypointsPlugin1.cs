/*
 * Captured route templates are kept in a versioned XML file under the user's local application
 * data folder. Capturing takes the box-selected waypoints and turns them into a
 * rotation-normalised local east/north frame anchored at the first waypoint. Duplicates are
 * rejected by comparing shape after per-axis scaling, both as drawn and mirrored, and the result
 * is saved under a unique name. Every capture, rename or delete reloads the whole file, changes
 * the in-memory list and rewrites the whole file through a temporary copy. The remaining classes
 * are plain data carriers for template parameters, local and geographic points, and build results.
 */
using System;
using System.Linq;
using System.Drawing;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Xml.Linq;
using System.Security.Cryptography;
using GMap.NET;
using MissionPlanner;
using MissionPlanner.Controls;
using static MissionPlanner.Controls.MainSwitcher;
using MissionPlanner.Controls.PreFlight;
using MissionPlanner.GCSViews.ConfigurationView;
using MissionPlanner.Plugin;
using MissionPlanner.Utilities;
using MissionPlanner.Utilities.LTM;
using GMap.NET.WindowsForms;
using GMap.NET.Drawing;
using ILGPU;
using ILGPU.Runtime;
using ILGPU.Runtime.CPU;
using ILGPU.Algorithms;
using MyButton = MissionPlanner.Controls.MyButton;

namespace RotateWaypointsPlugin1
{
    /// <summary>
    /// Mutable bag of template inputs; home coordinates are held both as doubles and as separate
    /// canonical text fields, so the two can be set independently and nothing here keeps them in
    /// step.
    /// </summary>
    internal sealed class FigureEightTemplateParameters
    {
        public double HomeLatitude;
        public double HomeLongitude;
        public string HomeLatitudeCanonical;
        public string HomeLongitudeCanonical;
        public RouteTemplateKind TemplateKind;
        public FigureEightTemplateShape Shape;
        public double WidthMeters;
        public double HeightMeters;
        public PolygonDefinitionMode PolygonDefinition;
        public int PolygonVerticesPerLoop;
        public double EquivalentInteriorAngleDegrees;
        public int[] DoubleRectangleWaypointAnchorIndices;
        public int ScanWaypointCount;
        public double ScanLongLengthMeters;
        public double ScanSpacingMeters;
        public int ShortScanFirstLine;
        public int ShortScanLastLine;
        public double ShortScanLengthMeters;
        public double ShortScanStartOffsetMeters;
        public double ShortScanVerticalSpanMeters;
        public ScanShortAlignment ShortScanAlignment;
        public RouteSequenceDirection SequenceDirection;
        public RouteTemplateLateralSide LateralSide;
        public int DirectionFromPointSequence;
        public int DirectionToPointSequence;
        public double DirectionBearingDegrees;
        public string CapturedTemplateId;
        public string CapturedTemplateName;
        public double CapturedOriginalWidthMeters;
        public double CapturedOriginalHeightMeters;
        public List<RouteTemplateLocalPoint> CapturedLocalPoints;
        public int ReferenceWaypointSequence;
        public double ReferenceWaypointBearingDegrees;
        public double ReferenceWaypointDistanceMeters;
    }

    /// <summary>
    /// A point in a template's local metric frame, with east and north measured in meters from the
    /// template origin; IsClosure marks a final point that returns to the origin rather than a
    /// distinct waypoint.
    /// </summary>
    internal struct RouteTemplateLocalPoint
    {
        public int Sequence; public double EastMeters; public double NorthMeters; public string Label; public bool IsClosure;
        /// <summary>
        /// Shorthand for an ordinary, non-closure point.
        /// </summary>
        public RouteTemplateLocalPoint(int sequence,double eastMeters,double northMeters,string label):this(sequence,eastMeters,northMeters,label,false){}
        public RouteTemplateLocalPoint(int sequence,double eastMeters,double northMeters,string label,bool isClosure){Sequence=sequence;EastMeters=eastMeters;NorthMeters=northMeters;Label=label;IsClosure=isClosure;}
    }

    /// <summary>
    /// Geographic counterpart of a local point, carrying optional preferred text for each
    /// coordinate beside the numeric values.
    /// </summary>
    internal sealed class RouteTemplateGeoPoint
    {
        public int Sequence;
        public double Latitude;
        public double Longitude;
        public string PreferredLatitudeText;
        public string PreferredLongitudeText;
        public string Label;
        public bool IsClosure;
    }

    /// <summary>
    /// Result of building a template; the three point lists start empty rather than null, so
    /// readers can enumerate them without checks.
    /// </summary>
    internal sealed class FigureEightTemplateBuildResult
    {
        public FigureEightTemplateParameters Parameters;
        public int ReferenceWaypointSequence;
        public int DirectionFromPointSequence;
        public int DirectionToPointSequence;
        public double DirectionBearingDegrees;
        public double ResolvedOrientationDegrees;
        public double ResolvedReferenceBearingDegrees;
        public double ReferenceWaypointLatitude;
        public double ReferenceWaypointLongitude;
        public string ReferencePointRole;
        public int SelectableWaypointCount;
        public int PolygonVerticesPerLoop;
        public double EquivalentInteriorAngleDegrees;
        public int ScanLineCount;
        public bool HasClosurePoint;
        public RouteSequenceDirection SequenceDirection;
        public RouteTemplateLateralSide LateralSide;
        public string TemplateDisplayName;
        public List<RouteTemplateLocalPoint> DoubleRectangleAnchorPoints = new List<RouteTemplateLocalPoint>();
        public List<RouteTemplateLocalPoint> PreviewPoints = new List<RouteTemplateLocalPoint>();
        public List<RouteTemplateGeoPoint> GeographicPoints = new List<RouteTemplateGeoPoint>();
    }

    /// <summary>
    /// A saved template: the ordered local points plus the local east and north extents measured
    /// when it was captured.
    /// </summary>
    internal sealed class CapturedRouteTemplateDefinition
    {
        public string Id;
        public string Name;
        public DateTime CreatedUtc;
        public List<RouteTemplateLocalPoint> Points = new List<RouteTemplateLocalPoint>();
        public double OriginalWidthMeters;
        public double OriginalHeightMeters;

        /// <summary>
        /// Counts waypoints a user can pick, leaving out a trailing closure point; for example five
        /// points whose last is a closure give 4, and a null or empty list gives 0.
        /// </summary>
        public int SelectableWaypointCount
        {
            get { return Points == null || Points.Count == 0 ? 0 : Points[Points.Count - 1].IsClosure ? Math.Max(0,Points.Count-1) : Points.Count; }
        }

        /// <summary>
        /// Returns a new list so callers can add or remove points without touching the stored list;
        /// because the elements are structs, the copied entries are independent values.
        /// </summary>
        public List<RouteTemplateLocalPoint> ClonePoints()
        {
            return Points == null ? new List<RouteTemplateLocalPoint>() : new List<RouteTemplateLocalPoint>(Points);
        }
    }

    /// <summary>
    /// All operations read and write the entire store file, so each public method works on a fresh
    /// snapshot of what is on disk.
    /// </summary>
    internal static class CapturedRouteTemplateStore
    {
        /// <summary>
        /// Must equal the root version attribute exactly; any other value, including a missing one
        /// that reads as 0, makes loading fail.
        /// </summary>
        private const int FormatVersion = 1;
        /// <summary>
        /// Serves both as the minimum spacing for a waypoint to fix the template direction and as
        /// the extent below which an axis counts as degenerate during duplicate checks.
        /// </summary>
        private const double DirectionToleranceMeters = 1e-06;
        /// <summary>
        /// A last waypoint within 1 mm of the first is stored as a closure point.
        /// </summary>
        private const double ClosureToleranceMeters = 0.001;
        /// <summary>
        /// Tolerance on coordinates divided by the template extent, i.e. a fraction of width or
        /// height.
        /// </summary>
        private const double DuplicateNormalizedTolerance = 0.0001;
        /// <summary>
        /// Tolerance in raw meters used when an axis has no usable extent to divide by.
        /// </summary>
        private const double DuplicateDegenerateAxisToleranceMeters = 0.01;
        /// <summary>
        /// Upper bound on points, enforced both when capturing and when parsing the file.
        /// </summary>
        private const int MaxCapturedPoints = 500;

        /// <summary>
        /// Any load failure, including a corrupt file, yields an empty list, so callers cannot tell
        /// a bad file from no file.
        /// </summary>
        public static IList<CapturedRouteTemplateDefinition> LoadAllNoThrow()
        {
            List<CapturedRouteTemplateDefinition> templates;
            string error;
            return TryLoadAll(out templates,out error) ? templates : new List<CapturedRouteTemplateDefinition>();
        }

        /// <summary>
        /// Builds a template from the selection, rejects geometric duplicates of stored templates,
        /// and only sets the definition output after the whole store has been written successfully.
        /// </summary>
        public static bool TryCaptureAndSave(IEnumerable<BoxSelectedWaypointInfo> selected,string requestedName,out CapturedRouteTemplateDefinition definition,out string error)
        {
            definition = null; error = null;
            // Drops null entries, non-positive point numbers and negative rows, keeps the first
            // entry for each row, then orders by point number so the lowest-numbered waypoint
            // becomes the origin.
            var input = (selected ?? Enumerable.Empty<BoxSelectedWaypointInfo>()).Where(x=>x!=null && x.PointNo>0 && x.RowIndex>=0).GroupBy(x=>x.RowIndex).Select(g=>g.First()).OrderBy(x=>x.PointNo).ToList();
            if(input.Count<2){error="至少需要框选 2 个普通航点才能保存为航线模板。";return false;}
            if(input.Count>MaxCapturedPoints){error="单个自定义模板最多允许 "+MaxCapturedPoints.ToString(System.Globalization.CultureInfo.InvariantCulture)+" 个航点。";return false;}

            var origin=input[0];
            int firstDistinct=-1;
            double orientationDegrees=0.0;
            // Direction comes from the first waypoint more than a micrometre from the origin; its
            // bearing in degrees fixes the template frame, and the third output is only checked
            // for finiteness.
            for(int i=1;i<input.Count;i++){double d,b,fb;CommercialRigidShiftGeometry.Inverse(origin.Latitude,origin.Longitude,input[i].Latitude,input[i].Longitude,out d,out b,out fb); if(!IsFinite(d)||!IsFinite(b)||!IsFinite(fb)){error="框选航点的地理距离/方位计算失败。";return false;} if(d>DirectionToleranceMeters){firstDistinct=i;orientationDegrees=b;break;}}
            if(firstDistinct<0){error="框选航点全部位于同一个地理位置，无法建立模板方向。";return false;}
            double orientation=orientationDegrees*Math.PI/180.0;
            double s=Math.Sin(orientation),c=Math.Cos(orientation);
            var points=new List<RouteTemplateLocalPoint>(input.Count);
            double minE=double.PositiveInfinity,maxE=double.NegativeInfinity,minN=double.PositiveInfinity,maxN=double.NegativeInfinity;
            for(int i=0;i<input.Count;i++)
            {
                var wp=input[i]; double east=0.0,north=0.0;
                if(i!=0)
                {
                    double d,b,localBearing;CommercialRigidShiftGeometry.Inverse(origin.Latitude,origin.Longitude,wp.Latitude,wp.Longitude,out d,out b,out localBearing); if(!IsFinite(d)||!IsFinite(b)||!IsFinite(localBearing)){error="框选航点的地理距离/方位计算失败。";return false;}
                    // The bearing is split into east and north components, then rotated by the
                    // template direction so that the first distinct waypoint lands on the positive
                    // local north axis; for example, with a direction of 90°, a point 100 m east
                    // maps to east 0, north 100, and a point 50 m south maps to east 50, north 0,
                    // i.e. local east is the right-hand side.
                    double br=b*Math.PI/180.0;
                    double de=d*Math.Sin(br), dn=d*Math.Cos(br);
                    east=de*c-dn*s;
                    north=de*s+dn*c;
                    // Snaps rounding residue such as cos(90°) to exact zero so stored coordinates
                    // stay clean.
                    if(Math.Abs(east)<1e-10)east=0.0;
                    if(Math.Abs(north)<1e-10)north=0.0;
                }
                bool closure=false;
                // Only the last of three or more points can be a closure; it is forced to exactly
                // the origin so shape comparison sees an exact return.
                if(i==input.Count-1 && input.Count>2)
                {
                    closure=CommercialRigidShiftGeometry.DistanceMeters(origin.Latitude,origin.Longitude,wp.Latitude,wp.Longitude)<=ClosureToleranceMeters;
                    if(closure){east=0.0;north=0.0;}
                }
                // Sequence is the 1-based position in the filtered list, not the original point
                // number.
                int seq=i+1;
                points.Add(new RouteTemplateLocalPoint(seq,east,north,closure?"闭合":"WP"+seq.ToString(System.Globalization.CultureInfo.InvariantCulture),closure));
                // The box always contains the origin at (0,0), so min is at most 0 and max at
                // least 0 on both axes.
                if(east<minE)minE=east;if(east>maxE)maxE=east;
                if(north<minN)minN=north;if(north>maxN)maxN=north;
            }
            var candidate=new CapturedRouteTemplateDefinition();
            candidate.Id=Guid.NewGuid().ToString("N");
            candidate.CreatedUtc=DateTime.UtcNow;
            candidate.Points=points;
            // Width and height are the extents along the rotated local east and north axes, not
            // along geographic ones.
            candidate.OriginalWidthMeters=NormalizeExtent(maxE-minE);
            candidate.OriginalHeightMeters=NormalizeExtent(maxN-minN);
            List<CapturedRouteTemplateDefinition> existing;
            // Reloads the store just before writing; a load error aborts without touching the
            // file.
            if(!TryLoadAll(out existing,out error)){return false;}
            var duplicate=FindGeometryDuplicate(existing,candidate);
            if(duplicate!=null){error="该航线图形已经存在，已保存为自定义模板“"+duplicate.Name+"”，不能重复保存。";return false;}
            // The name is resolved only after the duplicate check, against the freshly loaded
            // list.
            candidate.Name=MakeUniqueName(existing,requestedName);
            existing.Add(candidate);
            if(!TrySaveAll(existing,out error)){return false;}
            definition=candidate;return true;
        }

        /// <summary>
        /// Unlike capture, a clashing name is rejected rather than suffixed; keeping a template's
        /// own current name is allowed because the clash check skips its id.
        /// </summary>
        public static bool TryRename(string templateId,string requestedName,out CapturedRouteTemplateDefinition renamed,out string error)
        {
            renamed=null; error=null;
            if(String.IsNullOrWhiteSpace(templateId)){error="没有指定要重命名的自定义模板。";return false;}
            string name=NormalizeTemplateName(requestedName);
            if(name.Length==0){error="模板名称不能为空。";return false;}
            List<CapturedRouteTemplateDefinition> templates; if(!TryLoadAll(out templates,out error)){return false;}
            var target=templates.FirstOrDefault(x=>x!=null && String.Equals(x.Id,templateId,StringComparison.Ordinal));
            if(target==null){error="要重命名的自定义模板已经不存在。";return false;}
            // Name clashes are judged case-insensitively under the current culture, the same
            // comparer the unique-name helper uses.
            if(templates.Any(x=>x!=null && !String.Equals(x.Id,templateId,StringComparison.Ordinal) && String.Equals(x.Name,name,StringComparison.CurrentCultureIgnoreCase))){error="已经存在名为“"+name+"”的自定义模板，请使用其它名称。";return false;}
            target.Name=name;
            if(!TrySaveAll(templates,out error)){return false;}
            renamed=target;
            return true;
        }

        /// <summary>
        /// Removes every entry with an ordinal match on the id, then rewrites the store; an unknown
        /// id is reported as an error and nothing is written.
        /// </summary>
        public static bool TryDelete(string templateId,out string error)
        {
            error=null;
            if(String.IsNullOrWhiteSpace(templateId)){error="没有指定要删除的自定义模板。";return false;}
            List<CapturedRouteTemplateDefinition> templates; if(!TryLoadAll(out templates,out error)){return false;}
            int removed=templates.RemoveAll(x=>x!=null && String.Equals(x.Id,templateId,StringComparison.Ordinal));
            if(removed==0){error="要删除的自定义模板已经不存在。";return false;}
            return TrySaveAll(templates,out error);
        }

        /// <summary>
        /// Returns the first stored template, in load order, whose point count matches and whose
        /// shape matches either directly or mirrored.
        /// </summary>
        private static CapturedRouteTemplateDefinition FindGeometryDuplicate(IEnumerable<CapturedRouteTemplateDefinition> existing,CapturedRouteTemplateDefinition candidate)
        {
            if(candidate==null || candidate.Points==null) return null;
            foreach(var item in existing ?? Enumerable.Empty<CapturedRouteTemplateDefinition>())
            {
                if(item==null || item.Points==null || item.Points.Count!=candidate.Points.Count) continue;
                if(GeometryEquivalent(item,candidate,false) || GeometryEquivalent(item,candidate,true)) return item;
            }
            return null;
        }

        /// <summary>
        /// Points are compared index by index, so the same outline drawn in another order or from
        /// another start does not match. Each axis with extent above the direction tolerance is
        /// divided by its extent, making scaled copies equal: east 100 of width 200 and east 10 of
        /// width 20 both give 0.5. An axis with no extent is compared in raw meters instead.
        /// </summary>
        private static bool GeometryEquivalent(CapturedRouteTemplateDefinition left,CapturedRouteTemplateDefinition right,bool mirrorAcrossTemplateAxis)
        {
            if(left==null || right==null || left.Points==null || right.Points==null || left.Points.Count!=right.Points.Count) return false;
            bool leftX=left.OriginalWidthMeters>DirectionToleranceMeters,rightX=right.OriginalWidthMeters>DirectionToleranceMeters;
            bool leftY=left.OriginalHeightMeters>DirectionToleranceMeters,rightY=right.OriginalHeightMeters>DirectionToleranceMeters;
            // A template that is flat on an axis never matches one that spans it, and this also
            // guarantees both sides use the same kind of tolerance per axis.
            if(leftX!=rightX || leftY!=rightY) return false;
            for(int i=0;i<left.Points.Count;i++)
            {
                RouteTemplateLocalPoint a=left.Points[i],b=right.Points[i];
                if(a.IsClosure!=b.IsClosure) return false;
                double x=leftX?a.EastMeters/left.OriginalWidthMeters:a.EastMeters;
                double mirrored=rightX?b.EastMeters/right.OriginalWidthMeters:b.EastMeters;
                // Mirroring negates only the local east value, reflecting across the local north
                // axis that runs from the origin toward the first distinct waypoint.
                if(mirrorAcrossTemplateAxis) mirrored=-mirrored;
                double y=leftY?a.NorthMeters/left.OriginalHeightMeters:a.NorthMeters;
                double yy=rightY?b.NorthMeters/right.OriginalHeightMeters:b.NorthMeters;
                double tx=leftX && rightX ? DuplicateNormalizedTolerance : DuplicateDegenerateAxisToleranceMeters;
                double ty=leftY && rightY ? DuplicateNormalizedTolerance : DuplicateDegenerateAxisToleranceMeters;
                if(Math.Abs(x-mirrored)>tx || Math.Abs(y-yy)>ty) return false;
            }
            return true;
        }

        /// <summary>
        /// Trims, cuts to at most 80 characters, then trims again in case the cut leaves trailing
        /// spaces.
        /// </summary>
        private static string NormalizeTemplateName(string requestedName)
        {
            string value=(requestedName??String.Empty).Trim();
            if(value.Length>80) value=value.Substring(0,80).Trim();
            return value;
        }

        /// <summary>
        /// Extents of a nanometre or less are stored as exactly 0 so degenerate axes are detected
        /// consistently.
        /// </summary>
        private static double NormalizeExtent(double value)
        {
            return Math.Abs(value)<=1e-09?0.0:value;
        }

        /// <summary>
        /// Falls back to a default name when the request is empty, then appends " (2)", " (3)" and
        /// so on up to 9999; for example, with "Loop" and "Loop (2)" taken the result is "Loop
        /// (3)". Past that, eight hex characters from a new GUID are appended.
        /// </summary>
        private static string MakeUniqueName(IList<CapturedRouteTemplateDefinition> existing,string requestedName)
        {
            string baseName=NormalizeTemplateName(requestedName); if(baseName.Length==0)baseName="自定义模板";
            var used=new HashSet<string>((existing??new List<CapturedRouteTemplateDefinition>()).Where(x=>x!=null && !String.IsNullOrWhiteSpace(x.Name)).Select(x=>x.Name),StringComparer.CurrentCultureIgnoreCase);
            if(!used.Contains(baseName))return baseName;
            for(int n=2;n<10000;n++){string candidate=baseName+" ("+n.ToString(System.Globalization.CultureInfo.InvariantCulture)+")";if(!used.Contains(candidate))return candidate;}
            return baseName+" "+Guid.NewGuid().ToString("N").Substring(0,8);
        }

        /// <summary>
        /// A missing file is a successful empty load. A bad root or version throws and is turned
        /// into an error with an empty list, while individual malformed templates are silently
        /// skipped. Results are sorted by creation time, then name.
        /// </summary>
        private static bool TryLoadAll(out List<CapturedRouteTemplateDefinition> templates,out string error)
        {
            templates=new List<CapturedRouteTemplateDefinition>();error=null;
            try
            {
                string path=GetStorePath(); if(!File.Exists(path))return true;
                var root=XDocument.Load(path,LoadOptions.None).Root;
                if(root==null || root.Name!="RouteTemplates")throw new InvalidDataException("自定义航线模板文件根节点无效。");
                int version=ReadInt(root.Attribute("version"));
                if(version!=FormatVersion)throw new InvalidDataException("不支持的自定义航线模板文件版本："+version.ToString(System.Globalization.CultureInfo.InvariantCulture));
                foreach(var element in root.Elements("Template"))
                {
                    var item=ParseTemplate(element); if(item!=null)templates.Add(item);
                }
                templates=templates.OrderBy(x=>x.CreatedUtc).ThenBy(x=>x.Name,StringComparer.CurrentCultureIgnoreCase).ToList(); return true;
            }
            catch(Exception ex){error="读取自定义航线模板失败："+ex.Message;templates.Clear();return false;}
        }

        /// <summary>
        /// Returns null for any template lacking id or name, with a negative or non-finite extent,
        /// with a non-finite point coordinate, or with fewer than 2 or more than the maximum
        /// points.
        /// </summary>
        private static CapturedRouteTemplateDefinition ParseTemplate(XElement element)
        {
            string id=ReadString(element.Attribute("id")),name=ReadString(element.Attribute("name"));
            if(String.IsNullOrWhiteSpace(id) || String.IsNullOrWhiteSpace(name)) return null;
            var item=new CapturedRouteTemplateDefinition {Id=id,Name=name};
            DateTime created;
            // An unreadable creation time becomes DateTime.MinValue, which sorts such templates
            // first.
            item.CreatedUtc=DateTime.TryParse(ReadString(element.Attribute("createdUtc")),System.Globalization.CultureInfo.InvariantCulture,System.Globalization.DateTimeStyles.RoundtripKind,out created)?created.ToUniversalTime():DateTime.MinValue;
            item.OriginalWidthMeters=ReadDouble(element.Attribute("width")); item.OriginalHeightMeters=ReadDouble(element.Attribute("height"));
            if(!IsFinite(item.OriginalWidthMeters) || item.OriginalWidthMeters<0 || !IsFinite(item.OriginalHeightMeters) || item.OriginalHeightMeters<0)return null;
            var points=new List<RouteTemplateLocalPoint>();
            foreach(var pointElement in element.Elements("Point"))
            {
                // A missing or unreadable sequence falls back to the point's 1-based position;
                // labels are rebuilt from sequence and closure rather than read from the file.
                int seq=ReadInt(pointElement.Attribute("sequence"),points.Count+1);
                double east=ReadDouble(pointElement.Attribute("east")),north=ReadDouble(pointElement.Attribute("north"));
                bool closure=ReadBool(pointElement.Attribute("closure"));
                if(!IsFinite(east)||!IsFinite(north))return null;
                points.Add(new RouteTemplateLocalPoint(seq,east,north,closure?"闭合":"WP"+seq.ToString(System.Globalization.CultureInfo.InvariantCulture),closure));
            }
            if(points.Count<2 || points.Count>MaxCapturedPoints)return null;
            item.Points=points; return item;
        }

        /// <summary>
        /// Templates with fewer than 2 points are skipped, and point sequences are rewritten as
        /// 1..n in list order. The document is first saved to a uniquely named temporary file and
        /// copied over the store only once that succeeds; the finally block removes a leftover
        /// temporary file after a failure.
        /// </summary>
        private static bool TrySaveAll(IList<CapturedRouteTemplateDefinition> templates,out string error)
        {
            error=null; string temp=null;
            try
            {
                string path=GetStorePath(); string directory=Path.GetDirectoryName(path); if(!String.IsNullOrEmpty(directory))Directory.CreateDirectory(directory);
                var root=new XElement("RouteTemplates",new XAttribute("version",FormatVersion.ToString(System.Globalization.CultureInfo.InvariantCulture)));
                foreach(var item in templates??new List<CapturedRouteTemplateDefinition>())
                {
                    if(item==null||item.Points==null||item.Points.Count<2)continue;
                    var element=new XElement("Template",new XAttribute("id",item.Id??String.Empty),new XAttribute("name",item.Name??String.Empty),new XAttribute("createdUtc",item.CreatedUtc.ToUniversalTime().ToString("O",System.Globalization.CultureInfo.InvariantCulture)),new XAttribute("width",FormatDouble(item.OriginalWidthMeters)),new XAttribute("height",FormatDouble(item.OriginalHeightMeters)));
                    for(int i=0;i<item.Points.Count;i++){var p=item.Points[i];element.Add(new XElement("Point",new XAttribute("sequence",(i+1).ToString(System.Globalization.CultureInfo.InvariantCulture)),new XAttribute("east",FormatDouble(p.EastMeters)),new XAttribute("north",FormatDouble(p.NorthMeters)),new XAttribute("closure",p.IsClosure?"1":"0")));}
                    root.Add(element);
                }
                var document=new XDocument(root); temp=path+".tmp-"+Guid.NewGuid().ToString("N"); document.Save(temp,SaveOptions.DisableFormatting); File.Copy(temp,path,true); File.Delete(temp); temp=null;return true;
            }
            catch(Exception ex){error="保存自定义航线模板失败："+ex.Message;return false;}
            finally{if(!String.IsNullOrEmpty(temp)){try{if(File.Exists(temp))File.Delete(temp);}catch{}}}
        }

        private static string GetStorePath()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"MissionPlanner","RotateWaypointsPlugin1","RouteTemplates.v1.xml");
        }
        /// <summary>
        /// Round-trip format with invariant culture, so values reload to the same double whatever
        /// the user's locale.
        /// </summary>
        private static string FormatDouble(double value){return value.ToString("R",System.Globalization.CultureInfo.InvariantCulture);}
        private static string ReadString(XAttribute attribute){return attribute==null?String.Empty:attribute.Value;}
        /// <summary>
        /// Missing or non-integer text yields the fallback, which defaults to 0.
        /// </summary>
        private static int ReadInt(XAttribute attribute,int fallback=0){int value;return attribute!=null&&Int32.TryParse(attribute.Value,System.Globalization.NumberStyles.Integer,System.Globalization.CultureInfo.InvariantCulture,out value)?value:fallback;}
        /// <summary>
        /// Missing or unparseable values become NaN, which the finiteness checks then reject.
        /// </summary>
        private static double ReadDouble(XAttribute attribute){double value;return attribute!=null&&Double.TryParse(attribute.Value,System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture,out value)?value:Double.NaN;}
        /// <summary>
        /// Only "1" or a case-insensitive "true" count as true; anything else, including a missing
        /// attribute, is false.
        /// </summary>
        private static bool ReadBool(XAttribute attribute){string value=ReadString(attribute);return String.Equals(value,"1",StringComparison.Ordinal)||String.Equals(value,"true",StringComparison.OrdinalIgnoreCase);}
        private static bool IsFinite(double value){return !Double.IsNaN(value)&&!Double.IsInfinity(value);}
    }
}
