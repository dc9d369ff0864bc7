/*
 * Holds the plug-in's shared state: a library created on first use, and control preferences that
 * are loaded once and saved back whenever they change. On load it starts the readiness watch and
 * seeds the library, which only logs a failure so loading still succeeds. It then starts the crowd
 * watchers and registers the panel with its embedded logo.
 */
using System;
using CrowdControl.Library;
using CrowdControl.Population;
using CrowdControl.UI;
using Rhino;
using Rhino.PlugIns;
using Rhino.UI;

namespace CrowdControl
{
  /// <summary>
  /// Crowd Control: holds the library and the control preferences, and registers the panel on load.
  /// </summary>
  public sealed class CrowdControlPlugin : PlugIn
  {
    private LibraryManager _library;
    private ControlSettings _controlSettings;

    public CrowdControlPlugin()
    {
      Instance = this;
    }

    public static CrowdControlPlugin Instance { get; private set; }

    /// <summary>The library, created on first use.</summary>
    public LibraryManager Library => _library ??= new LibraryManager(this);

    /// <summary>The control-colour preferences, shared by every crowd.</summary>
    public ControlSettings ControlSettings
    {
      get
      {
        // Loaded on first read. The Changed handler is attached only here, so each later edit,
        // including a Reset, writes the preferences straight back to the plug-in settings.
        if (_controlSettings is null)
        {
          _controlSettings = ControlSettings.Load(this);
          _controlSettings.Changed += (_, _) => _controlSettings.Save(this);
        }
        return _controlSettings;
      }
    }

    protected override LoadReturnCode OnLoad(ref string errorMessage)
    {
      // Started before the panel is registered, so readiness is already being tracked when the
      // panel appears.
      AppReady.Watch();
      try
      {
        Library.EnsureSeeded();
      }
      catch (Exception ex)
      {
        RhinoApp.WriteLine($"Crowd Control: library seed skipped ({ex.Message}).");
      }
      CrowdHandles.Shared.Watch();
      CrowdCopy.Shared.Watch();
      CrowdLinks.Shared.Watch();

      Panels.RegisterPanel(this, typeof(CrowdControlPanel),
        "Crowd Control", GetType().Assembly, "CrowdControl.EmbeddedResources.CrowdControl_logo.svg",
        PanelType.System);
      return LoadReturnCode.Success;
    }
  }
}
