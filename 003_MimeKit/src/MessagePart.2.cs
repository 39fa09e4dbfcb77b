using System;
using System.Runtime.CompilerServices;

namespace MimeKit;

public partial class MessagePart
{
    /// <summary>
    /// The getter always throws NotSupportedException, so Message can never be read.
    /// </summary>
    public MimeMessage Message
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get
        {
            throw new NotSupportedException("Linked away");
        }
    }
}
