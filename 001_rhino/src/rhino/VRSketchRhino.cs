using VRSketchRhino;
using System;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Collections;
using Rhino.PlugIns;
using Rhino.UI;
using Rhino.Render;
using Newtonsoft.Json;

///<summary>
///The VR Sketch Rhino plugin
///</summary>
namespace VRSketchRhino
{
  public class VRSketchRhinoPlugin : Rhino.PlugIns.PlugIn
  {
    public const string VERSION = "18.0.5";
    public const int RB_VERSION_ID = 180005;

    public VRSketchRhinoPlugin()
    {
      Instance = this;
    }

    ///<summary>Gets the only instance of the VRSketchRhinoPlugin plug-in.</summary>
    public static VRSketchRhinoPlugin Instance { get; private set; }
  }

  public class VRSketchRhinoCommand : Rhino.Commands.Command
  {
    public VRSketchRhinoCommand()
    {
      Instance = this;
    }

    ///<summary>The only instance of this command.</summary>
    public static VRSketchRhinoCommand Instance { get; private set; }

    ///<returns>The command name as it appears on the Rhino command line.</returns>
    public override string EnglishName => "VRSketch";

    Connection conn = null;

    protected override Rhino.Commands.Result RunCommand(RhinoDoc doc, RunMode mode)
    {
      if (System.Diagnostics.Debugger.IsAttached)
      {
        // When a debugger is attached, it gives a better exception
        // and stack information if we don't catch errors here.
        ConnectAndSendModel(doc);
        return Result.Success;
      }
      try
      {
        ConnectAndSendModel(doc);
        return Result.Success;
      }
      catch (Exception exc)
      {
        RhinoApp.WriteLine($"Internal {exc}");
        return Result.Failure;
      }
    }

    void ConnectAndSendModel(RhinoDoc doc)
    {
      if (conn != null)
      {
        conn.Close();
        conn = null;
      }
      else
      {
        string up_to_date_version = "";
        try
        {
          var httpwebrequest = System.Net.WebRequest.Create("https://dev.plugin-updates.example/check/rhino");
          using (var res = httpwebrequest.GetResponse().GetResponseStream())
          using (var reader = new System.IO.StreamReader(res))
            up_to_date_version = reader.ReadToEnd();
        }
        catch { }
        if (up_to_date_version.StartsWith("STOP:"))
        {
          RhinoApp.WriteLine(up_to_date_version.Substring(5).TrimEnd());
          return;
        }
        if (up_to_date_version != "")
          RhinoApp.WriteLine(up_to_date_version.TrimEnd());
      }

      conn = new LocalConnection();
      Serializer.SendModel(doc, conn);
      RhinoApp.WriteLine("Data sent to VR Sketch");
    }
  }
}
