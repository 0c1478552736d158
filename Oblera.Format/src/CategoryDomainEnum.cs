namespace Oblera.Format;

public enum CategoryDomainEnum
{
    Conceptual,
    Physical,
    Annotation,
    Symbol,
    Group,
    System,
    Link,
    Rooms,
    Topography,
}
