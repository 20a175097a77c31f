using System;
using System.Collections.Generic;
using System.Drawing;
using TorroRen.Layout.Events;

namespace TorroRen.GUI.Views
{
    /// <summary>
    /// One face of the shell (a screen area) holding its zones.
    /// </summary>
    public interface IFace : IView
    {
        Guid FaceID { get; }

        IEnumerable<IZone> Zones { get; }

        bool SupportsMultipleZones { get; }

        void Start();

        void Stop();

        void CreateZone(TorroRen.Layout.IZone zoneLayout, Size fullScreenSize, bool canGoFullscreen, bool canBeMaster);

        void DestroyZone(IZone zone);

        void TriggerZones(FaceTriggerEventArgs eventArg, List<TorroRen.Layout.IZone> zoneLayouts);
    }
}
