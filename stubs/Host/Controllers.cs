// Stand-in for the host program's controller references (DRAVEVIO.Robotics.RobotStudio.Controllers):
// the controllers the controller manager knows, by system id.
using System;
using System.Collections.Generic;
using System.Linq;

namespace DRAVEVIO.Robotics.RobotStudio.Controllers
{
    public static class ControllerManager
    {
        public static ControllerReferenceCollection ControllerReferences { get; } = new ControllerReferenceCollection();
    }

    public class ControllerObjectReference
    {
        public ControllerObjectReference(string systemId)
        {
            SystemId = systemId;
        }

        public string SystemId { get; private set; }
    }

    public class ControllerReferenceCollection
    {
        private readonly List<ControllerObjectReference> _references = new List<ControllerObjectReference>();

        /// <summary>
        /// The reference of a system id, or null.
        /// </summary>
        public ControllerObjectReference this[string systemId]
        {
            get { lock (_references) { return _references.FirstOrDefault(r => string.Equals(r.SystemId, systemId, StringComparison.OrdinalIgnoreCase)); } }
        }

        internal void Add(ControllerObjectReference reference)
        {
            lock (_references) { _references.Add(reference); }
        }

        internal void Remove(ControllerObjectReference reference)
        {
            lock (_references) { _references.Remove(reference); }
        }
    }
}
