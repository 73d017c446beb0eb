using System.Buffers.Binary;

namespace Sculpt.Video;

public static partial class Mov360
{
}
