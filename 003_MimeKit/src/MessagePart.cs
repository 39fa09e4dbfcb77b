using System;
using System.Runtime.CompilerServices;

namespace MimeKit;

public partial class MessagePart : MimeEntity
{
    /// <summary>
    /// Always throws NotSupportedException; the e and o arguments are never read.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Prepare(EncodingConstraint e, int o = 78)
    {
        throw new NotSupportedException("Linked away");
    }
}
