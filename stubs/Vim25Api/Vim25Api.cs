// Stand-in for the vSphere Web Services SDK's generated proxy (namespace Vim25Api), which no
// registry serves, and for the vCenter/ESXi server behind it, which is not rebuilt. VimService
// answers from an in-memory inventory that its caller fills with Add: no SOAP, no HTTP.
using System;
using System.Collections.Generic;

namespace Vim25Api
{
    public class ManagedObjectReference
    {
        public string type;
        public string Value;
    }

    public class ServiceContent
    {
        public ManagedObjectReference propertyCollector;
        public ManagedObjectReference viewManager;
        public ManagedObjectReference rootFolder;
    }

    public class PropertySpec
    {
        public string type;
        public string[] pathSet;
        public bool all;
    }

    public class SelectionSpec
    {
        public string name;
    }

    public class TraversalSpec : SelectionSpec
    {
        public string path;
        public bool skip;
        public string type;
    }

    public class ObjectSpec
    {
        public ManagedObjectReference obj;
        public SelectionSpec[] selectSet;
        public bool skip;
    }

    public class PropertyFilterSpec
    {
        public PropertySpec[] propSet;
        public ObjectSpec[] objectSet;
    }

    public class DynamicProperty
    {
        public string name;
        public object val;
    }

    public class ObjectContent
    {
        public ManagedObjectReference obj;
        public DynamicProperty[] propSet;
    }

    public enum TaskInfoState { queued, running, success, error }

    public class LocalizedMethodFault
    {
        public string localizedMessage;
    }

    public class TaskInfo
    {
        public TaskInfoState state;
        public int progress;
        public object result;
        public LocalizedMethodFault error;
    }

    public class VimService
    {
        private readonly List<KeyValuePair<ManagedObjectReference, Dictionary<string, object>>> inventory =
            new List<KeyValuePair<ManagedObjectReference, Dictionary<string, object>>>();
        private int views;

        /// <summary>
        /// Adds an object to the inventory with its named properties, in place of the server's own.
        /// </summary>
        public ManagedObjectReference Add(string type, string value, Dictionary<string, object> properties)
        {
            ManagedObjectReference moRef = new ManagedObjectReference();
            moRef.type = type;
            moRef.Value = value;
            inventory.Add(new KeyValuePair<ManagedObjectReference, Dictionary<string, object>>(moRef, properties));
            return moRef;
        }

        private Dictionary<string, object> Find(ManagedObjectReference moRef)
        {
            foreach (KeyValuePair<ManagedObjectReference, Dictionary<string, object>> entry in inventory)
            {
                if (entry.Key.type == moRef.type && entry.Key.Value == moRef.Value)
                {
                    return entry.Value;
                }
            }
            // A missing reference throws InvalidOperationException here, whereas the vCenter/ESXi
            // server answers with a ManagedObjectNotFound fault.
            throw new InvalidOperationException("ManagedObjectNotFound: " + moRef.type + " " + moRef.Value);
        }

        /// <summary>
        /// viewManager, container and recursive are ignored: every inventory object of a listed
        /// type goes into the view, whereas the server takes only objects inside container, and
        /// only its direct children when recursive is false.
        /// </summary>
        public ManagedObjectReference CreateContainerView(ManagedObjectReference viewManager, ManagedObjectReference container, string[] type, bool recursive)
        {
            List<ManagedObjectReference> view = new List<ManagedObjectReference>();
            foreach (KeyValuePair<ManagedObjectReference, Dictionary<string, object>> entry in inventory)
            {
                if (Array.IndexOf(type, entry.Key.type) >= 0)
                {
                    view.Add(entry.Key);
                }
            }
            Dictionary<string, object> properties = new Dictionary<string, object>();
            properties["view"] = view.ToArray();
            return Add("ContainerView", "session[" + ++views + "]", properties);
        }

        public void DestroyView(ManagedObjectReference view)
        {
            inventory.RemoveAll(entry => entry.Key.type == view.type && entry.Key.Value == view.Value);
        }

        /// <summary>
        /// propertyCollector is ignored, and each TraversalSpec is followed one step from the
        /// starting object only; its own selectSet and SelectionSpec references by name are not
        /// followed, as they are on the server.
        /// </summary>
        public ObjectContent[] RetrieveProperties(ManagedObjectReference propertyCollector, PropertyFilterSpec[] specSet)
        {
            List<ObjectContent> ret = new List<ObjectContent>();
            foreach (PropertyFilterSpec spec in specSet)
            {
                foreach (ObjectSpec objSpec in spec.objectSet)
                {
                    Dictionary<string, object> start = Find(objSpec.obj);
                    List<ManagedObjectReference> reached = new List<ManagedObjectReference>();
                    if (!objSpec.skip)
                    {
                        reached.Add(objSpec.obj);
                    }
                    foreach (SelectionSpec selection in objSpec.selectSet ?? new SelectionSpec[0])
                    {
                        TraversalSpec traversal = selection as TraversalSpec;
                        object listed;
                        if (traversal != null && !traversal.skip && traversal.type == objSpec.obj.type &&
                            start.TryGetValue(traversal.path, out listed) && listed is ManagedObjectReference[])
                        {
                            reached.AddRange((ManagedObjectReference[])listed);
                        }
                    }
                    foreach (ManagedObjectReference moRef in reached)
                    {
                        Dictionary<string, object> properties = Find(moRef);
                        foreach (PropertySpec propSpec in spec.propSet)
                        {
                            if (propSpec.type != moRef.type)
                            {
                                continue;
                            }
                            List<DynamicProperty> set = new List<DynamicProperty>();
                            foreach (KeyValuePair<string, object> property in properties)
                            {
                                if (propSpec.all || (propSpec.pathSet != null && Array.IndexOf(propSpec.pathSet, property.Key) >= 0))
                                {
                                    DynamicProperty dp = new DynamicProperty();
                                    dp.name = property.Key;
                                    dp.val = property.Value;
                                    set.Add(dp);
                                }
                            }
                            ObjectContent oc = new ObjectContent();
                            oc.obj = moRef;
                            oc.propSet = set.Count > 0 ? set.ToArray() : null;
                            ret.Add(oc);
                        }
                    }
                }
            }
            // As the SDK's proxy does, an empty answer comes back as null.
            return ret.Count > 0 ? ret.ToArray() : null;
        }
    }
}
