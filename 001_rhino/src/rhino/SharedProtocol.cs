// The protocol classes that the plug-in shares with the app (VRSketch4.QCommand and the Q* messages in the app's
// Link folder), named for every plug-in file. Aliases rather than 'using VRSketch4;', whose other types (Vector3d,
// ...) would clash with RhinoCommon's.
global using QCommand = VRSketch4.QCommand;
global using QCommandWithRawlength = VRSketch4.QCommandWithRawlength;
global using QClearModel = VRSketch4.QClearModel;
global using QMaterials = VRSketch4.QMaterials;
global using QMatDefinition = VRSketch4.QMatDefinition;
global using QTexture = VRSketch4.QTexture;
global using QStartUpdate = VRSketch4.QStartUpdate;
global using QSetEntities = VRSketch4.QSetEntities;
global using QAddEntities = VRSketch4.QAddEntities;
global using QModelComplete = VRSketch4.QModelComplete;
global using QSetConfig = VRSketch4.QSetConfig;
global using QTexturesComplete = VRSketch4.QTexturesComplete;
