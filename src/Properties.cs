/*
 * Loads bitmaps embedded in the running assembly by resource name and keeps them as static fields.
 * GetStream finds the resource and fails loudly when it is missing, and GetBitmap wraps that
 * stream in a Bitmap. Every field is filled during type initialization, so each named resource
 * must exist before any member of Properties is used.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;

namespace Ultralight
{
  /// <summary>
  /// Static fields load in the order they appear, all on first access to any member; one missing
  /// resource makes that first access fail with a type initialization error.
  /// </summary>
  static class Properties
  {
    /// <summary>
    /// The lookup needs the resource's exact logical name as recorded in the assembly manifest, not
    /// a file path.
    /// </summary>
    static public Stream GetStream(string resourceName)
    {
      // GetManifestResourceStream returns null for an unknown name; that null becomes an
      // ArgumentException naming the missing resource, instead of a later null reference error.
      return Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName)
        ?? throw new ArgumentException("The embedded resource '" + resourceName + "' was not found.", nameof(resourceName));
    }

    /// <summary>
    /// Builds one bitmap from a named embedded resource.
    /// </summary>
    static public Bitmap GetBitmap(string resourceName)
    {
      // The stream is left open and owned by the bitmap, since a Bitmap built from a stream needs
      // that stream for as long as it is used.
      return new Bitmap(GetStream(resourceName));
    }

    /// <summary>
    /// Each field is loaded once at type initialization and shared; each string must match an
    /// embedded resource name exactly, including case.
    /// </summary>
    public static readonly Bitmap IconQUL = GetBitmap("IconQUL");
    public static readonly Bitmap Icon_GH_Des_DsComputeStandalone = GetBitmap("Icon_GH_Des_DsComputeStandalone");
    public static readonly Bitmap Icon_GH_Des_EN_DfCompute = GetBitmap("Icon_GH_Des_EN_DfCompute");
    public static readonly Bitmap Icon_GH_Des_EN_DsCompute = GetBitmap("Icon_GH_Des_EN_DsCompute");
    public static readonly Bitmap Icon_GH_Des_EN_DsResultsApartmentBreakdown = GetBitmap("Icon_GH_Des_EN_DsResultsApartmentBreakdown");
    public static readonly Bitmap Icon_GH_Des_EN_DsResultsApartmentParameter = GetBitmap("Icon_GH_Des_EN_DsResultsApartmentParameter");
    public static readonly Bitmap Icon_GH_Des_EN_DsResultsRoomBreakdown = GetBitmap("Icon_GH_Des_EN_DsResultsRoomBreakdown");
    public static readonly Bitmap Icon_GH_Des_EN_DsResultsRoomParameter = GetBitmap("Icon_GH_Des_EN_DsResultsRoomParameter");
    public static readonly Bitmap Icon_GH_Des_EN_DsResultsWindowBreakdown = GetBitmap("Icon_GH_Des_EN_DsResultsWindowBreakdown");
    public static readonly Bitmap Icon_GH_Des_EN_DsResultsWindowParameter = GetBitmap("Icon_GH_Des_EN_DsResultsWindowParameter");
    public static readonly Bitmap Icon_GH_Des_EN_DsSensorsApartmentConstruct = GetBitmap("Icon_GH_Des_EN_DsSensorsApartmentConstruct");
    public static readonly Bitmap Icon_GH_Des_EN_DsSensorsApartmentParameter = GetBitmap("Icon_GH_Des_EN_DsSensorsApartmentParameter");
    public static readonly Bitmap Icon_GH_Des_EN_DsSensorsRoomConstruct = GetBitmap("Icon_GH_Des_EN_DsSensorsRoomConstruct");
    public static readonly Bitmap Icon_GH_Des_EN_DsSensorsRoomParameter = GetBitmap("Icon_GH_Des_EN_DsSensorsRoomParameter");
    public static readonly Bitmap Icon_GH_Des_EN_SatisfactionLevelParameter = GetBitmap("Icon_GH_Des_EN_SatisfactionLevelParameter");
    public static readonly Bitmap Icon_GH_Des_EN_SceneGeometryGlazingConstruct = GetBitmap("Icon_GH_Des_EN_SceneGeometryGlazingConstruct");
    public static readonly Bitmap Icon_GH_Des_EN_SceneGeometryOpaqueConstruct = GetBitmap("Icon_GH_Des_EN_SceneGeometryOpaqueConstruct");
    public static readonly Bitmap Icon_GH_SceneGeometryParameter = GetBitmap("Icon_GH_SceneGeometryParameter");
    public static readonly Bitmap Icon_GH_Spec_DfCompute = GetBitmap("Icon_GH_Spec_DfCompute");
    public static readonly Bitmap Icon_GH_Spec_DsCompute = GetBitmap("Icon_GH_Spec_DsCompute");
    public static readonly Bitmap Icon_GH_Spec_DsResultsSensorParameter = GetBitmap("Icon_GH_Spec_DsResultsSensorParameter");
    public static readonly Bitmap Icon_GH_Spec_DsSensorMask = GetBitmap("Icon_GH_Spec_DsSensorMask");
    public static readonly Bitmap Icon_GH_Spec_DsSensorOverlay = GetBitmap("Icon_GH_Spec_DsSensorOverlay");
    public static readonly Bitmap Icon_GH_Spec_DsSensorSample = GetBitmap("Icon_GH_Spec_DsSensorSample");
    public static readonly Bitmap Icon_GH_Spec_EN_CountryConstants = GetBitmap("Icon_GH_Spec_EN_CountryConstants");
    public static readonly Bitmap Icon_GH_Spec_EN_DfGridConstruct = GetBitmap("Icon_GH_Spec_EN_DfGridConstruct");
    public static readonly Bitmap Icon_GH_Spec_EN_DsTargetLevels = GetBitmap("Icon_GH_Spec_EN_DsTargetLevels");
    public static readonly Bitmap Icon_GH_Spec_Render = GetBitmap("Icon_GH_Spec_Render");
    public static readonly Bitmap Icon_GH_Spec_RenderImageParameter = GetBitmap("Icon_GH_Spec_RenderImageParameter");
    public static readonly Bitmap Icon_GH_Spec_RenderImagePreview = GetBitmap("Icon_GH_Spec_RenderImagePreview");
    public static readonly Bitmap Icon_GH_Spec_SceneConstruct = GetBitmap("Icon_GH_Spec_SceneConstruct");
    public static readonly Bitmap Icon_GH_Spec_SceneGeometryConstruct = GetBitmap("Icon_GH_Spec_SceneGeometryConstruct");
    public static readonly Bitmap Icon_GH_Spec_SceneParameter = GetBitmap("Icon_GH_Spec_SceneParameter");
    public static readonly Bitmap Icon_GH_Spec_SolarVectorCompute = GetBitmap("Icon_GH_Spec_SolarVectorCompute");
    public static readonly Bitmap Icon_GH_Spec_DsSensorToHours = GetBitmap("Icon_GH_Spec_DsSensorToHours");
    public static readonly Bitmap Icon_GH_Spec_ColorIntervalParameter = GetBitmap("Icon_GH_Spec_ColorIntervalParameter");
    public static readonly Bitmap Icon_GH_Spec_ConstructColorInterval = GetBitmap("Icon_GH_Spec_ConstructColorInterval");
    public static readonly Bitmap Icon_GH_Spec_MakeEvaluationMesh = GetBitmap("Icon_GH_Spec_MakeEvaluationMesh");
    public static readonly Bitmap Icon_GH_Spec_EvaluationMeshColors = GetBitmap("Icon_GH_Spec_EvaluationMeshColors");
    public static readonly Bitmap Icon_GH_Spec_DsIntervalFilter = GetBitmap("Icon_GH_Spec_DsIntervalFilter");
    public static readonly Bitmap Icon_GH_Spec_DsSensorDeconstruct = GetBitmap("Icon_GH_Spec_DsSensorDeconstruct");
    public static readonly Bitmap Icon_GH_SK_MakeObstaclesForSSA = GetBitmap("Icon_GH_SK_MakeObstaclesForSSA");
    /// <summary>
    /// Adding an icon means embedding the image under the same name used here, otherwise loading
    /// Properties throws.
    /// </summary>
    public static readonly Bitmap Icon_GH_Spec_UnitConversionFactor = GetBitmap("Icon_GH_Spec_UnitConversionFactor");
  }
}
