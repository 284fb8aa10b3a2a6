// Stand-in for the outside pipe library Sytazo.Pipe, which cannot be had here.
using System;

namespace Sytazo.Pipe.Protocol
{
    /// <summary>
    /// Gives a message class the id that its frames carry.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public class MessageAttribute : Attribute
    {
        public MessageAttribute(int id)
        {
            Id = id;
        }

        public int Id { get; }
    }
}
