// Stand-in for the Revit API (host program): MEP systems and connectors, rooms, stairs and railings.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class MEPSystem : Element
    {
        internal MEPSystem() { }
        internal ElementId BaseEquipmentId { get; set; } = ElementId.InvalidElementId;
        internal List<ElementId> MemberIds { get; } = new List<ElementId>();
        internal List<ElementId> NetworkIds { get; } = new List<ElementId>();

        public FamilyInstance BaseEquipment => Document?.GetElement(BaseEquipmentId) as FamilyInstance;
        public ElementSet Elements => new ElementSet(MemberIds.Select(id => Document.GetElement(id)).Where(e => e != null));
        internal ElementSet Network => new ElementSet(NetworkIds.Select(id => Document.GetElement(id)).Where(e => e != null));
    }

    /// <summary>The MEP part of a family instance: its connectors.</summary>
    public class MEPModel
    {
        internal MEPModel(ConnectorManager manager) { ConnectorManager = manager; }
        public ConnectorManager ConnectorManager { get; }
    }

    public class ConnectorManager
    {
        internal ConnectorManager(Element owner) { Owner = owner; }
        internal List<Connector> All { get; } = new List<Connector>();
        public Element Owner { get; }
        /// <summary>The connectors joined to nothing.</summary>
        public ConnectorSet UnusedConnectors => new ConnectorSet(All.Where(c => !c.IsConnected));
        public Connector Lookup(int index) => All.FirstOrDefault(c => c.Id == index);
    }

    public class Connector
    {
        internal Connector(ConnectorManager manager, int id, Domain domain)
        {
            ConnectorManager = manager; Id = id; Domain = domain;
        }

        /// <summary>(element id, connector id) pairs this connector joins.</summary>
        internal List<(ElementId Element, int Connector)> Links { get; } = new List<(ElementId, int)>();

        public ConnectorManager ConnectorManager { get; }
        public int Id { get; }
        public Domain Domain { get; }
        public Element Owner => ConnectorManager.Owner;
        /// <summary>
        /// IsConnected counts every link, but AllRefs resolves only links to family instances, so a
        /// link to any other element leaves IsConnected true yet drops out of AllRefs; Revit's
        /// AllRefs also returns such connectors.
        /// </summary>
        public bool IsConnected => Links.Count > 0;

        /// <summary>The connectors this one is joined to.</summary>
        public ConnectorSet AllRefs => new ConnectorSet(Links
            .Select(l => (Owner.Document.GetElement(l.Element) as FamilyInstance)?.MEPModel?.ConnectorManager?.Lookup(l.Connector))
            .Where(c => c != null));
    }

    public class ConnectorSet : IEnumerable
    {
        private readonly List<Connector> _connectors;
        internal ConnectorSet(IEnumerable<Connector> connectors) { _connectors = connectors.ToList(); }
        public bool IsEmpty => _connectors.Count == 0;
        public IEnumerator GetEnumerator() => _connectors.GetEnumerator();
    }
}

namespace Autodesk.Revit.DB.Mechanical
{
    public class MechanicalSystem : MEPSystem
    {
        internal MechanicalSystem() { }
        public ElementSet DuctNetwork => Network;
    }
}

namespace Autodesk.Revit.DB.Plumbing
{
    public class PipingSystem : MEPSystem
    {
        internal PipingSystem() { }
        public ElementSet PipingNetwork => Network;
    }
}

namespace Autodesk.Revit.DB.Architecture
{
    public class Room : SpatialElement
    {
        internal Room() { }

        /// <summary>The room's volume as a closed solid, or an empty geometry when it has no boundary.</summary>
        public GeometryElement ClosedShell => new GeometryElement(Shell == null ? Enumerable.Empty<GeometryObject>() : new GeometryObject[] { Shell });
        /// <summary>
        /// Volume here is always the shell's volume, or 0 without a shell, whereas Revit returns 0
        /// while the document's volume computation is turned off.
        /// </summary>
        public double Volume => Shell?.Volume ?? 0;
        public double UnboundedHeight => Height;
    }

    public class Railing : Element
    {
        internal Railing() { }
        public ElementId HostId { get; internal set; } = ElementId.InvalidElementId;
    }

    public class Stairs : Element { internal Stairs() { } }

    public class StairsRun : Element
    {
        internal StairsRun() { }
        internal ElementId StairsId { get; set; } = ElementId.InvalidElementId;
        public Stairs GetStairs() => Document?.GetElement(StairsId) as Stairs;
    }

    public class StairsLanding : Element
    {
        internal StairsLanding() { }
        internal ElementId StairsId { get; set; } = ElementId.InvalidElementId;
        public Stairs GetStairs() => Document?.GetElement(StairsId) as Stairs;
    }
}
