// Stand-in for TextMesh Pro (TMPro), Better UI (TheraBytes.BetterUi) and UnityEngine.Audio: the
// scripts name these namespaces and use nothing in them.
namespace TMPro { }
namespace TheraBytes.BetterUi { }
namespace UnityEngine.Audio { }
