// Stand-in for the host that loads the plug-in (the maker's data framework and EIF application, which can't be had):
// one store of objects behind both Access objects, the relations by name, the plug-in's accessors and the model-file loader.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using torneTec.EIF;
using torneTec.EIF.Dataobject.Definitions.SWModule;
using torneTec.EIF.GUI.Definitions;
using TorneTec.Hbc.Data.Helpers.Misc;
using TorneTec.Hbc.Data.Helpers.RelationAccessor;
using TorneTec.Hbc.Data.Management;

namespace TorneTec.Hbc.Data
{
    /// <summary>An object of the store: an entity type and named values.</summary>
    public class DataObject : IObjectBase
    {
        internal DataObject(string id, string entityType)
        {
            Id = id;
            EntityType = entityType;
        }

        public string Id { get; }
        public string EntityType { get; }
        internal bool IsDeleted { get; set; }
        internal Dictionary<string, object> Values { get; } = new Dictionary<string, object>();
    }

    /// <summary>
    /// The host: loads a model file (lines "object id type name=value...", "link relation parent child...",
    /// "filter occurrenceFlag filterOption"; # starts a comment) and the plug-in's relation accessors.
    /// </summary>
    public class Host : IInitializationInfo
    {
        internal const string OccurrenceRelation = "torneTec_EIF_SWModule_Occurrence";
        private const string SegmentRelation = "torneTec_EIF_Datahandler_MIMETO_Segment";
        private const string CopyConfigRelation = "torneTec_EIF_CopyConfig";

        private readonly List<DataObject> objects = new List<DataObject>();
        private readonly Dictionary<string, DataObject> ids = new Dictionary<string, DataObject>();
        private readonly Dictionary<string, StoredRelation> storedRelations = new Dictionary<string, StoredRelation>();
        private readonly Dictionary<string, Type> accessorTypes = new Dictionary<string, Type>();
        private readonly Dictionary<string, IRelationAccessor> accessors = new Dictionary<string, IRelationAccessor>();
        private readonly Dictionary<string, DataObject> metaObjects = new Dictionary<string, DataObject>();
        private readonly Dictionary<string, ComputedRelation> entities = new Dictionary<string, ComputedRelation>();
        private int generated;

        public Host(string model)
        {
            Current = this;
            var dataAspect = new DataAspect(this);
            var transactionAspect = new TransactionAspect();
            BaseAccess = new Access(dataAspect, transactionAspect);
            Access = new Access(dataAspect, transactionAspect);
            Components = new Dictionary<string, torneTec.EIF.Object>
            {
                ["torneTec.EIF.MainGUI"] = new MainGUI(),
                ["torneTec.EIF.ApplRoot"] = new ApplRoot(),
                ["torneTec.EIF.GuiConfiguration"] = new GuiConfiguration()
            };
            Load(model);
        }

        /// <summary>The host the plug-in's components are created from: the one made last.</summary>
        public static Host Current { get; private set; }

        public Access BaseAccess { get; }
        public Access Access { get; }
        internal Dictionary<string, torneTec.EIF.Object> Components { get; }

        public DataObject this[string id] =>
            ids.TryGetValue(id, out var obj) ? obj : throw new KeyNotFoundException($"unknown id '{id}'");

        /// <summary>Registers the plug-in's classes by their RelationAccessor names.</summary>
        public void LoadPlugIn(Assembly plugIn)
        {
            foreach (var type in plugIn.GetTypes())
            {
                foreach (var attribute in type.GetCustomAttributes<RelationAccessorAttribute>())
                {
                    accessorTypes[attribute.Name] = type;
                }
            }
        }

        internal IRelationAccessor Relation(string name, object[] args)
        {
            if (accessorTypes.TryGetValue(name, out var accessorType))
            {
                if (!accessors.TryGetValue(name, out var accessor))
                {
                    accessors[name] = accessor = (IRelationAccessor)Activator.CreateInstance(accessorType, (IInitializationInfo)this);
                }
                return accessor;
            }
            switch (name)
            {
                case "EntityTypeEntities":
                    return new ComputedRelation(() => objects.Select(o => o.EntityType).Distinct().Select(t => Meta("EntityType", t)).ToList(), null);
                case "EntityType":
                    return new ComputedRelation(null, x => new IObjectBase[] { Meta("EntityType", ((DataObject)x).EntityType) });
                case "Relations":
                    return new ComputedRelation(null, entityType => storedRelations.Values
                        .Where(r => r.HasParentOfType(Get<string>(entityType, "Name")))
                        .Select(r => (IObjectBase)Meta("Relation", r.Name)).ToList());
                case "torneTec_EIF_Datahandler_MIMETO_Segment_Relocated":
                    var lists = args.OfType<IEnumerable<IObjectBase>>().ToList();
                    return new ComputedRelation(null, owner => Relocate(owner, lists[0], lists[1], lists[2]));
                case "torneTec_EIF_Servicehandler_MIMETO_dsEcuService_ServiceCall":
                    return new ServiceCallRelation(this);
                case "torneTec_EIF_Datahandler_MIMETO_Symbol_Relocated":
                    return MovedCopies("torneTec_EIF_Symbol", args);
                case "torneTec_EIF_Datahandler_MIMETO_Occurrence_Relocated":
                    return MovedCopies(OccurrenceRelation, args);
                case "torneTec_EIF_Datahandler_MIMETO_MemoryGOT_Relocated":
                    return MovedCopies("torneTec_EIF_Memory", args);
                case "torneTec_EIF_Datahandler_Configuration_Object_Original":
                    return new ComputedRelation(null, x => Stored("torneTec_EIF_Cfg_StatusTodSPACE_EIF_ConfigurationEntitiesOrig")
                        .Children(Stored("torneTec_EIF_ConfigurationEntitiesTodSPACE_EIF_Cfg_Status").Children(x).FirstOrDefault()));
            }
            if (name.EndsWith("Entities"))
            {
                return Entities(name.Substring(0, name.Length - "Entities".Length));
            }
            if (name.EndsWith("Inverse"))
            {
                return new ComputedRelation(null, Stored(name.Substring(0, name.Length - "Inverse".Length)).Parents);
            }
            return Stored(name);
        }

        internal StoredRelation Stored(string name)
        {
            if (!storedRelations.TryGetValue(name, out var relation))
            {
                storedRelations[name] = relation = new StoredRelation(this, name);
            }
            return relation;
        }

        /// <summary>The live objects of an entity type, in creation order; one relation per type.</summary>
        private ComputedRelation Entities(string entityType)
        {
            if (!entities.TryGetValue(entityType, out var relation))
            {
                entities[entityType] = relation = new ComputedRelation(() => objects.Where(o => o.EntityType == entityType).ToList<IObjectBase>(), null);
            }
            return relation;
        }

        internal DataObject Create(string entityType, string id = null)
        {
            var obj = new DataObject(id ?? "#" + ++generated, entityType);
            ids.Add(obj.Id, obj);
            objects.Add(obj);
            Entities(entityType).RaiseChanged(obj);
            TransactionEnd();
            return obj;
        }

        /// <summary>A new object of the source's entity type with the source's values.</summary>
        internal DataObject Copy(DataObject source)
        {
            var copy = Create(source.EntityType);
            foreach (var value in source.Values)
            {
                copy.Values[value.Key] = value.Value;
            }
            return copy;
        }

        /// <summary>
        /// A stored value converted to T; a value the object does not hold is read from its first addressable child.
        /// Unset strings read as "", other unset values as default(T).
        /// </summary>
        internal T Get<T>(IObjectBase obj, string name)
        {
            var dataObject = (DataObject)obj;
            if (dataObject == null)
            {
                return default;
            }
            object value = name switch
            {
                "EntityTypeName" => dataObject.EntityType,
                "ParentSWModule" => ParentSWModule(dataObject),
                "IsDeleted" => dataObject.IsDeleted,
                _ => dataObject.Values.TryGetValue(name, out var held) ? held
                    : Get<object>(Stored("torneTec_EIF_Addressable").Children(dataObject).FirstOrDefault(), name)
            };
            if (value == null)
            {
                return typeof(T) == typeof(string) ? (T)(object)"" : default;
            }
            return value is T typed ? typed : (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
        }

        /// <summary>Stores a value; IsDeleted set true deletes the object from every relation and Entities list.</summary>
        internal void Set<T>(IObjectBase obj, string name, T value)
        {
            var dataObject = (DataObject)obj;
            if (name == "IsDeleted")
            {
                if ((bool)(object)value)
                {
                    dataObject.IsDeleted = true;
                    objects.Remove(dataObject);
                    Entities(dataObject.EntityType).RaiseChanged(dataObject);
                    foreach (var relation in storedRelations.Values)
                    {
                        relation.Unlink(dataObject);
                    }
                }
            }
            else
            {
                dataObject.Values[name] = value;
            }
            TransactionEnd();
        }

        internal void TransactionEnd()
        {
            BaseAccess.TransactionAspect.RaiseChanged(BaseAccess);
        }

        /// <summary>A SW module itself; for an occurrence, the nearest SW module above it.</summary>
        internal DataObject ParentSWModule(DataObject obj)
        {
            while (obj != null && obj.EntityType != "torneTec_EIF_SWModule")
            {
                obj = (DataObject)Stored(OccurrenceRelation).Parents(obj).FirstOrDefault();
            }
            return obj;
        }

        /// <summary>The meta-model object of an entity type or a stored relation, the same one each time.</summary>
        private DataObject Meta(string entityType, string name)
        {
            if (!metaObjects.TryGetValue(entityType + "/" + name, out var meta))
            {
                metaObjects[entityType + "/" + name] = meta = new DataObject(null, entityType);
                meta.Values["Name"] = name;
                meta.Values["Version"] = 1;
            }
            return meta;
        }

        /// <summary>
        /// Places each segment to move, in order, as a new segment at the lowest Address inside one of the targets
        /// where it overlaps neither an occupied segment nor one placed before; a segment that fits nowhere is left out.
        /// </summary>
        private List<IObjectBase> Relocate(IObjectBase owner, IEnumerable<IObjectBase> toMove, IEnumerable<IObjectBase> targets, IEnumerable<IObjectBase> occupied)
        {
            var targetList = targets.ToList();
            var taken = occupied.ToList();
            var placed = new List<IObjectBase>();
            foreach (DataObject source in toMove.ToList())
            {
                ulong length = Get<ulong>(source, "Length");
                ulong? address = targetList.Select(t => Get<ulong>(t, "Address")).Concat(taken.Select(End))
                    .Where(a => targetList.Any(t => a >= Get<ulong>(t, "Address") && a + length <= End(t))
                        && !taken.Any(s => a < End(s) && Get<ulong>(s, "Address") < a + length))
                    .Select(a => (ulong?)a).Min();
                if (address == null)
                {
                    continue;
                }
                var segment = Create(source.EntityType);
                foreach (var name in new[] { "Name", "Length", "Flags" })
                {
                    segment.Values[name] = source.Values.GetValueOrDefault(name);
                }
                segment.Values["Address"] = address.Value;
                Stored(SegmentRelation).Add(segment, owner, null);
                Stored(CopyConfigRelation).Add(segment, source, null);
                taken.Add(segment);
                placed.Add(segment);
            }
            return placed;
        }

        /// <summary>
        /// Copies each child of the module (among the arguments) in the relation under owner and below its source in CopyConfig.
        /// A copy whose Address lies in one of the module's segments moves by the distance from that segment to its copy among owner's segments.
        /// </summary>
        private ComputedRelation MovedCopies(string relationName, object[] args)
        {
            var module = args.OfType<IObjectBase>().FirstOrDefault();
            return new ComputedRelation(null, owner => Stored(relationName).Children(module).Cast<DataObject>().Select(source =>
            {
                var copy = Copy(source);
                ulong address = Get<ulong>(source, "Address");
                var segment = Stored(SegmentRelation).Children(module).FirstOrDefault(s => address >= Get<ulong>(s, "Address") && address < End(s));
                var moved = Stored(SegmentRelation).Children(owner).Intersect(Stored(CopyConfigRelation).Children(segment)).FirstOrDefault();
                if (moved != null)
                {
                    copy.Values["Address"] = address - Get<ulong>(segment, "Address") + Get<ulong>(moved, "Address");
                }
                Stored(relationName).Add(copy, owner, null);
                Stored(CopyConfigRelation).Add(copy, source, null);
                return (IObjectBase)copy;
            }).ToList());
        }

        private ulong End(IObjectBase segment)
        {
            return Get<ulong>(segment, "Address") + Get<ulong>(segment, "Length");
        }

        private void Load(string model)
        {
            var guiConfiguration = (GuiConfiguration)Components["torneTec.EIF.GuiConfiguration"];
            foreach (var line in model.Split('\n'))
            {
                var words = line.Split('#')[0].Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0)
                {
                    continue;
                }
                switch (words[0])
                {
                    case "object":
                        var obj = Create(words[2], words[1]);
                        foreach (var pair in words.Skip(3))
                        {
                            var nameAndValue = pair.Split('=', 2);
                            obj.Values[nameAndValue[0]] = nameAndValue[1];
                        }
                        break;
                    case "link":
                        Stored(words[1]).Add(words.Skip(3).Select(id => (IObjectBase)this[id]).ToList(), this[words[2]], null);
                        break;
                    case "filter":
                        guiConfiguration.Filters[Enum.Parse<Occurrence.Flags>(words[1])] = Enum.Parse<FilterOptions>(words[2]);
                        break;
                    default:
                        throw new FormatException($"not a model line: {line.Trim()}");
                }
            }
        }
    }

    public class DataAspect
    {
        private readonly Host host;

        internal DataAspect(Host host)
        {
            this.host = host;
        }

        /// <summary>The values of that name, on objects of any entity type.</summary>
        public IDataAccessor<T> GetDataAccessor<T>(string name, string entityType = null)
        {
            return new DataAccessor<T>(host, name);
        }

        /// <summary>The relation of that name; the arguments matter only to the relocation relation (its three segment lists).</summary>
        public IRelationAccessor GetRelationAccessor(string name, params object[] args)
        {
            return host.Relation(name, args);
        }

        public IGenerator<T> GetGenerator<T>(string entityType)
        {
            return new Generator<T>(() => (T)(object)host.Create(entityType));
        }
    }

    internal class DataAccessor<T> : IDataAccessor<T>
    {
        private readonly Host host;
        private readonly string name;

        public DataAccessor(Host host, string name)
        {
            this.host = host;
            this.name = name;
        }

        public T GetValue(IObjectBase obj)
        {
            return host.Get<T>(obj, name);
        }

        public void SetValue(IObjectBase obj, T value)
        {
            host.Set(obj, name, value);
        }
    }

    internal class Generator<T> : IGenerator<T>
    {
        private readonly Func<T> generate;

        public Generator(Func<T> generate)
        {
            this.generate = generate;
        }

        public T Generate()
        {
            return generate();
        }
    }

    /// <summary>A read-only relation whose nodes the host computes.</summary>
    internal class ComputedRelation : RelationAccessorBase
    {
        private readonly Func<IEnumerable<IObjectBase>> topNodes;
        private readonly Func<IObjectBase, IEnumerable<IObjectBase>> children;

        public ComputedRelation(Func<IEnumerable<IObjectBase>> topNodes, Func<IObjectBase, IEnumerable<IObjectBase>> children)
        {
            this.topNodes = topNodes;
            this.children = children;
        }

        public override IEnumerable<IObjectBase> TopNodes => topNodes?.Invoke() ?? base.TopNodes;

        public override IEnumerable<IObjectBase> Children(IObjectBase t)
        {
            return children?.Invoke(t) ?? base.Children(t);
        }

        public void RaiseChanged(object changedObject)
        {
            RaiseEvent(changedObject);
        }
    }

    /// <summary>Ordered parent → children links, kept by the host under a name.</summary>
    internal class StoredRelation : RelationAccessorBase
    {
        private readonly Host host;
        private readonly OrderedDictionary<IObjectBase, List<IObjectBase>> links = new OrderedDictionary<IObjectBase, List<IObjectBase>>();

        public StoredRelation(Host host, string name)
        {
            this.host = host;
            Name = name;
        }

        public string Name { get; }

        /// <summary>The parents that are nobody's child.</summary>
        public override IEnumerable<IObjectBase> TopNodes => links.Keys.Where(p => !links.Values.Any(c => c.Contains(p))).ToList();

        public override IEnumerable<IObjectBase> Children(IObjectBase t)
        {
            return t != null && links.TryGetValue(t, out var children) ? children.ToList() : new List<IObjectBase>();
        }

        public List<IObjectBase> Parents(IObjectBase child)
        {
            return links.Where(l => l.Value.Contains(child)).Select(l => l.Key).ToList();
        }

        public bool HasParentOfType(string entityType)
        {
            return links.Any(l => l.Value.Count > 0 && ((DataObject)l.Key).EntityType == entityType);
        }

        public override IResult CanAdd(IEnumerable<IObjectBase> eN)
        {
            return Result.Success;
        }

        public override IResult CanRemove(IEnumerable<IObjectBase> eN)
        {
            return Result.Success;
        }

        /// <summary>Links each object under parent before follower, at the end when follower is null.</summary>
        public override IResult Add(IEnumerable<IObjectBase> eN, IObjectBase parent, IObjectBase follower)
        {
            if (!links.TryGetValue(parent, out var children))
            {
                links.Add(parent, children = new List<IObjectBase>());
            }
            foreach (var child in eN)
            {
                int at = children.IndexOf(follower);
                children.Insert(at < 0 ? children.Count : at, child);
            }
            RaiseEvent(parent);
            host.TransactionEnd();
            return Result.Success;
        }

        public override IResult Remove(IEnumerable<IObjectBase> eN, IObjectBase parent)
        {
            if (parent != null && links.TryGetValue(parent, out var children))
            {
                foreach (var child in eN)
                {
                    children.Remove(child);
                }
            }
            RaiseEvent(parent);
            host.TransactionEnd();
            return Result.Success;
        }

        /// <summary>Takes a deleted object out as parent and as child.</summary>
        public void Unlink(IObjectBase obj)
        {
            bool linked = links.Remove(obj);
            foreach (var children in links.Values)
            {
                linked |= children.RemoveAll(c => c == obj) > 0;
            }
            if (linked)
            {
                RaiseEvent(obj);
            }
        }
    }

    /// <summary>
    /// Puts a copy of a service call (same values and children) under the parent occurrence, before follower,
    /// and under the parent's SW module in the application services.
    /// </summary>
    internal class ServiceCallRelation : RelationAccessorBase
    {
        private readonly Host host;

        public ServiceCallRelation(Host host)
        {
            this.host = host;
        }

        public override IResult Add(IEnumerable<IObjectBase> eN, IObjectBase parent, IObjectBase follower)
        {
            if (parent == null)
            {
                return Result.Error;
            }
            var occurrences = host.Stored(Host.OccurrenceRelation);
            foreach (DataObject service in eN)
            {
                var copy = host.Copy(service);
                occurrences.Add(copy, parent, follower);
                occurrences.Add(occurrences.Children(service), copy, null);
                host.Stored("torneTec_EIF_ApplicationServices").Add(copy, host.ParentSWModule((DataObject)parent), null);
            }
            return Result.Success;
        }
    }
}
