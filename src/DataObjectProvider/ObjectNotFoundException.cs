/*
 * Exception for a missing object whose name doubles as the message and is kept in ObjectName; the
 * parameterless form leaves ObjectName null, and the property stays settable afterwards.
 */
using System;

namespace FTM.Data.DF.DataObjectProvider
{
    public class ObjectNotFoundException : Exception
    {
        public ObjectNotFoundException()
        {
        }

        public ObjectNotFoundException(string objectName) : base(objectName)
        {
            ObjectName = objectName;
        }

        public ObjectNotFoundException(string objectName, Exception innerException) : base(objectName, innerException)
        {
            ObjectName = objectName;
        }
        public string ObjectName { get; set; }
    }
}
