// Stand-in for the BaroqueUI.Protocol namespace (the maker's VR UI library): imported by Scripts/T_CopyAlongSpline.cs,
// which uses nothing from it; this marker only makes the namespace exist.
namespace BaroqueUI.Protocol
{
    internal static class ProtocolNamespace
    {
    }
}
