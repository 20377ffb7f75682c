using System;

namespace VLC_Streamer_Core.Annotations
{
    /// <summary>
    /// Marks a method that raises PropertyChanged for the property name it is given.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class NotifyPropertyChangedInvocatorAttribute : Attribute
    {
    }
}
