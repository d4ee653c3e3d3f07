/*
 * Reads properties of vSphere managed objects through the PropertyCollector of a VimService
 * connection and tracks server tasks until they finish. GetProperties fetches named properties of
 * one object. EnumObjectsWithProperties fetches them for every object of one type reachable from
 * the root folder. TaskState reads a task's "info" property through GetProperties, and
 * WaitForTaskCompletion polls TaskState until the task leaves the queued and running states.
 * Failures are reported through the shared static lastError string, which is overwritten by the
 * latest failing call. A separate handler writes an unhandled exception's message and stack trace
 * to a log file.
 */
using System;
using System.Collections.Generic;
using Vim25Api;
using System.Threading;

namespace Managed
{
    public class CESXiUtils
    {
        /// <summary>
        /// Process-wide and unsynchronized: GetProperties sets it when it catches an exception, and
        /// TaskState sets it when a task ends in error. Read it right after the failing call,
        /// because any later failure overwrites it.
        /// </summary>
        public static String lastError;

        /// <summary>
        /// Builds one filter with a single object spec and a single property spec listing the
        /// requested paths, then copies the returned values into a dictionary keyed by property
        /// name. A property the server does not return is simply absent, so callers must check the
        /// key rather than assume it exists. Any exception, including a duplicate key from ret.Add,
        /// is caught: its message goes to lastError and an empty dictionary is returned.
        /// </summary>
        public static Dictionary<string, object> GetProperties(VimService service, ServiceContent sc, ManagedObjectReference moRef, String [] properties)
        {
            try
            {
                PropertySpec propSpec = new PropertySpec();
                propSpec.type = moRef.type;
                propSpec.pathSet = properties;

                ObjectSpec objSpec = new ObjectSpec();
                objSpec.obj = moRef;

                PropertyFilterSpec spec = new PropertyFilterSpec();
                spec.propSet = new PropertySpec[] { propSpec };
                spec.objectSet = new ObjectSpec[] { objSpec };
                ObjectContent[] ocs = service.RetrieveProperties(sc.propertyCollector, new PropertyFilterSpec[] { spec });
                Dictionary<string, object> ret = new Dictionary<string, object>(properties.Length);
                if (ocs != null)
                {
                    for (int i = 0; i < ocs.Length; i++)
                    {
                        ObjectContent oc = ocs[i];
                        DynamicProperty[] dps = oc.propSet;
                        if (dps != null)
                        {
                            foreach (DynamicProperty dp in dps)
                            {
                                foreach (String property in properties)
                                {
                                    // Only names that were asked for are kept; any other property
                                    // in the response is dropped.
                                    if (property.Equals(dp.name))
                                    {
                                        ret.Add(property, dp.val);
                                    }
                                }
                            }
                        }
                    }
                }
                return ret;
            }
            catch (Exception e)
            {
                lastError = e.Message;
                // An empty result signals failure to callers such as TaskState.
                return new Dictionary<string, object>(properties.Length);
            }
        }

        /// <summary>
        /// Returns a map from each matching object to its own name-to-value map. Unlike
        /// GetProperties it catches nothing, so server errors reach the caller as exceptions.
        /// </summary>
        public static Dictionary<ManagedObjectReference, Dictionary<string, object>> EnumObjectsWithProperties(VimService service, ServiceContent sc, String moRefType, String[] properties)
        {
            // The final true makes the view recursive, so objects in nested folders below the root
            // folder are included, not only direct children.
            ManagedObjectReference containerView = service.CreateContainerView(
                sc.viewManager,
                sc.rootFolder,
                new String[] { moRefType },
                true);

            TraversalSpec traverseEntities = new TraversalSpec();
            traverseEntities.name = "traverseEntities";
            traverseEntities.path = "view";
            traverseEntities.skip = false;
            traverseEntities.type = "ContainerView";

            PropertySpec ps = new PropertySpec();
            ps.type = moRefType;
            ps.pathSet = properties;
            ps.all = false;

            ObjectSpec objSpec = new ObjectSpec();
            objSpec.selectSet = new SelectionSpec[]{traverseEntities};
            objSpec.obj = containerView;
            // skip = true keeps the container view itself out of the results, so only the objects
            // reached through its "view" property are reported.
            objSpec.skip = true;

            PropertyFilterSpec spec = new PropertyFilterSpec();
            spec.propSet = new PropertySpec[] { ps };
            spec.objectSet = new ObjectSpec[] { objSpec };

            ObjectContent[] objects = service.RetrieveProperties(sc.propertyCollector, new PropertyFilterSpec[] { spec });
            // The view is destroyed before the results are examined, so every return path below
            // has already released it.
            service.DestroyView(containerView);
            if (objects == null)
            {
                return new Dictionary<ManagedObjectReference, Dictionary<string, object>>();
            }
            Dictionary<ManagedObjectReference, Dictionary<string, object>> ret = new Dictionary<ManagedObjectReference, Dictionary<string, object>>(objects.Length);
            foreach (ObjectContent oc in objects)
            {
                // An object that came back without any properties is left out of the map entirely.
                if (oc.propSet != null)
                {
                    Dictionary<string, object> row = new Dictionary<string, object>(oc.propSet.Length);
                    foreach (DynamicProperty dp in oc.propSet)
                    {
                        row.Add(dp.name, dp.val);
                    }
                    ret.Add(oc.obj, row);
                }
            }
            return ret;
        }
       
        /// <summary>
        /// percent is updated only while the task is running or after it succeeds, so a queued task
        /// leaves the caller's value unchanged. retobj is set only on success, and lastError is set
        /// only on error.
        /// </summary>
        public static TaskInfoState TaskState(VimService service, ServiceContent sc, ManagedObjectReference moref, ref int percent, ref object retobj)
        {
            Dictionary<string, object> row = GetProperties(service, sc, moref, new String[] {"info"} );
            if (row.Count > 0)
            {
                TaskInfo info = row["info"] as TaskInfo;
                if (info.state == TaskInfoState.running || info.state == TaskInfoState.success)
                {
                    percent = info.progress;
                }
                if (info.state == TaskInfoState.success)
                {
                    retobj = info.result;
                }
                if (info.state == TaskInfoState.error)
                {
                    lastError = info.error.localizedMessage;
                }
                return info.state;
            }
            // When the property could not be read, the result is reported as error; a failed call
            // has set lastError in GetProperties.
            return TaskInfoState.error;
        }

        /// <summary>
        /// Polls once per second with no timeout, blocking the calling thread. For example, a task
        /// that is queued on the first read and running on the next three reads before succeeding
        /// returns success after roughly four seconds. A failed property read ends the wait with
        /// error.
        /// </summary>
        public static TaskInfoState WaitForTaskCompletion(VimService service, ServiceContent sc, ManagedObjectReference task, ref object retobj)
        {
            int percent = 0;
            TaskInfoState taskState = TaskState(service, sc, task, ref percent, ref retobj);
            while (taskState == TaskInfoState.queued ||
                taskState == TaskInfoState.running)
            {
                Thread.Sleep(1000);
                taskState = TaskState(service, sc, task, ref percent, ref retobj);
            }
            return taskState;
        }

        /// <summary>
        /// Its signature fits UnhandledExceptionEventHandler, for attaching to
        /// AppDomain.UnhandledException. The file sits in the current working directory and is
        /// overwritten each time: first the message and a blank line, then the stack trace is
        /// appended.
        /// </summary>
        public static void UnhandledExceptionsHandler(object sender, System.UnhandledExceptionEventArgs args)
        {
            var ex = (System.Exception)args.ExceptionObject;
            System.IO.File.WriteAllText("LastCLRFailureStack.log", ex.Message + "\r\n\r\n");
            System.IO.File.AppendAllText("LastCLRFailureStack.log", ex.StackTrace);
        }


    }
}
