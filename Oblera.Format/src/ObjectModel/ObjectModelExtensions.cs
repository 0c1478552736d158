using System;

namespace Oblera.Format.ObjectModel
{
    public static class ObjectModelExtensions
    {
        /// <summary>
        /// An element that stands for no Revit element (a parameter holder, a system family ...).
        /// Its Id is -1.
        /// </summary>
        public static Element CreateSyntheticElement(string name, string type)
            => new Element { Id = -1, Name = name, Type = type };

        /// <summary>
        /// The element that holds a document's own parameters (project information, globals).
        /// </summary>
        public static Element CreateParameterHolderElement(this BimDocument bimDocument)
            => CreateSyntheticElement(bimDocument.Title ?? bimDocument.Name, "Parameter Holder");

        /// <summary>
        /// The entity's Index, or -1 for null.
        /// </summary>
        public static int IndexOrDefault(this Entity entity)
            => entity?.Index ?? -1;

        /// <summary>
        /// A getter returning the entity, or null for null.
        /// </summary>
        public static Func<T> GetterOrDefault<T>(this T entity) where T : Entity
            => entity == null ? null : (Func<T>)(() => entity);
    }
}
