/*
 * Builds an IisInfo from the injected inspector and adds a one-line summary. The summary is chosen
 * by whether IIS is installed and whether ASP.NET is registered.
 */
using System;

namespace DotNet.NemesIIS.Hot.Fix.Core
{
    /// <summary>
    /// 调用 <see cref="IIisInspector"/> 探测 IIS 运行状况并产出 <see cref="IisInfo"/>。
    /// 关键判定点（localized）挂载在 <see cref="L"/>。
    /// </summary>
    public sealed class IisDetector
    {
        private readonly IIisInspector _inspector;

        public IisDetector(IIisInspector inspector)
        {
            if (inspector == null) throw new ArgumentNullException("inspector");
            _inspector = inspector;
        }

        public IisInfo Detect()
        {
            IisInfo info = new IisInfo();
            info.IisInstalled = _inspector.IsIisInstalled();
            info.W3SvcStatus = _inspector.GetW3SvcStatus();
            info.AspNetFeatureState = string.Empty;
            // Only the feature-state read is guarded: a failure there stores a fixed message in
            // its place. Errors from the other inspector calls reach the caller.
            try
            {
                info.AspNetFeatureState = _inspector.GetAspNetFeatureState();
            }
            catch (Exception)
            {
                info.AspNetFeatureState = L.Get("iis.unreadable");
            }
            info.AspNetRegistered = _inspector.IsAspNetRegistered();

            // IIS is checked first, so ASP.NET registration does not matter when IIS is missing;
            // with IIS present, registration decides between the limited and exposed summaries.
            if (!info.IisInstalled)
            {
                info.Detail = L.Get("iis.detail.none");
            }
            else if (!info.AspNetRegistered)
            {
                info.Detail = L.Get("iis.detail.limited");
            }
            else
            {
                info.Detail = L.Get("iis.detail.exposed");
            }
            return info;
        }
    }
}
