// Stand-in for the host's controls and map types (MissionPlanner.Controls, MissionPlanner.Maps)
// that the plug-in names.
using System.Drawing;
using System.Windows.Forms;
using GMap.NET;
using GMap.NET.WindowsForms;
using GMap.NET.WindowsForms.Markers;

namespace MissionPlanner.Controls
{
    /// <summary>The host's map control on the Flight Plan view.</summary>
    public class myGMAP : GMapControl
    {
    }

    /// <summary>The host's themed button.</summary>
    public class MyButton : Button
    {
    }
}

namespace MissionPlanner.Maps
{
    /// <summary>A numbered mission marker.</summary>
    public class GMapMarkerWP : GMarkerGoogle
    {
        private readonly string _wpno;

        public GMapMarkerWP(PointLatLng p, string wpno)
            : base(p, GMarkerGoogleType.green)
        {
            _wpno = wpno;
        }

        public override void OnRender(Graphics g)
        {
            base.OnRender(g);
            using (var font = new Font(FontFamily.GenericSansSerif, 8f, FontStyle.Bold))
                g.DrawString(_wpno, font, Brushes.Black, LocalPosition.X + 6, LocalPosition.Y - 20);
        }
    }
}
