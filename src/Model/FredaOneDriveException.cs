/*
 * Exception subclass that adds no data, offering a message constructor and a parameterless one.
 */
using System;

namespace Freda_Maui.Model
{
    public class FredaOneDriveException : Exception
    {
        public FredaOneDriveException(string msg) : base(msg)
        {
        }

        public FredaOneDriveException() : base() { }
    }
}
