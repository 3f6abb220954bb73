// Stand-in for the robot controller (RobotStudio.Services.RobApi): the in-process virtual
// controller behind the connection API. It loads a controller system folder: system.xml,
// SYSPAR/*.cfg and RAPID/<task>/*.mod.
using System;
using System.Collections.Generic;

namespace RobotStudio.Services.RobApi
{
    /// <summary>
    /// One started controller system. Shared by every connection to it.
    /// </summary>
    internal partial class VirtualController
    {
        /// <summary>
        /// Guards the controller's state; connections may call from any thread.
        /// </summary>
        internal readonly object SyncRoot = new object();

        /// <summary>
        /// The started controller with the given system id, or null.
        /// </summary>
        internal static VirtualController Find(string systemId)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// The system id (system.xml), also the key of RobVcFactory and Connect.
        /// </summary>
        internal string SystemId { get; private set; }

        /// <summary>
        /// The controller system folder.
        /// </summary>
        internal string SystemPath { get; private set; }

        /// <summary>
        /// The controller software version (system.xml).
        /// </summary>
        internal Version Version { get; private set; }

        /// <summary>
        /// The configuration domains (MOC, SYS, EIO, PROC) read from SYSPAR/*.cfg.
        /// </summary>
        internal CfgStore Config { get; private set; }

        /// <summary>
        /// Counts the loads of the system's files: it changes at every start and cold start, so
        /// state built from the files can be rebuilt when it changes.
        /// </summary>
        internal int LoadCount { get; private set; }

        /// <summary>
        /// The task names of CAB_TASKS (SYS), in file order.
        /// </summary>
        internal IEnumerable<string> TaskNames
        {
            get { throw new NotImplementedException(); }
        }

        /// <summary>
        /// The joint position of a mechanical unit, in degrees and millimetres.
        /// </summary>
        internal RobJointTarget GetJointPositions(string mechUnitName)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Moves a mechanical unit to a joint position (degrees and millimetres); subscribed info
        /// streams get GroupPos events for the axes that changed.
        /// </summary>
        internal void SetJointPositions(string mechUnitName, RobJointTarget joints)
        {
            throw new NotImplementedException();
        }
    }

    /// <summary>
    /// The configuration domains of a controller: domain, type, instance, attribute.
    /// </summary>
    internal class CfgStore
    {
        /// <summary>
        /// An attribute value, or null when the instance or the attribute is missing.
        /// </summary>
        internal string Get(string domain, string type, string instance, string attribute)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// The instance names of a type, in file order; empty when the type is missing.
        /// </summary>
        internal IEnumerable<string> GetInstanceNames(string domain, string type)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Sets an attribute of an existing instance; false when the instance is missing.
        /// </summary>
        internal bool Set(string domain, string type, string instance, string attribute, string value)
        {
            throw new NotImplementedException();
        }
    }
}
