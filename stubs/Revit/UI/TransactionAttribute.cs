// Stands in for the Revit API (Autodesk.Revit.Attributes): how a command says which transactions it opens.
using System;

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode
    {
        ReadOnly = 2,
    }

    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public class TransactionAttribute : Attribute
    {
        public TransactionAttribute(TransactionMode mode)
        {
        }
    }
}
