/*
 * Wraps a RobControllerConnection behind the IApiControllerConnection interface. Mastership
 * requests, releases and scoped execution go to its Mastership object, and the system id and
 * RobotWare version come from its ControllerInfo. The connection state is worked out again on each
 * read, not stored.
 */
using RobotStudio.API.Internal;
using RobotStudio.Services.RobApi;
using System.Threading.Tasks;

namespace RobotStudio.Services.Controller {

    internal class ApiControllerConnection : IApiControllerConnection {

        private RobControllerConnection _conn;

        internal ApiControllerConnection(RobControllerConnection conn) {
            _conn = conn;
        }

        public Task RequestMastership(ApiMastershipResource resource) {
            return _conn.Mastership.Request(resource);
        }

        public Task TryReleaseMastership(ApiMastershipResource resource) {
            return _conn.Mastership.TryRelease(resource);
        }

        public Task ExecuteWithMastershipResource(ApiMastershipResource resource, System.Func<Task> action) {
            return _conn.Mastership.ExecuteWithResourceAsync(resource, action);
        }

        public string SystemId {
            get { return _conn.ControllerInfo.SystemId; }
        }

        /// <summary>
        /// Hands out the wrapped connection as a plain object; GetControllerConnection casts it
        /// back with as, so it gets null if the object is of another type.
        /// </summary>
        public object RobConnection {
            get { return _conn; }
        }

        public ApiControllerConnectionState State {
            get {
                // A disconnected link reports Disconnected. A connected controller reports
                // Connected only when its retained state is Running, and Supervised for any other
                // state.
                if (_conn.IsConnected) {
                    if (_conn.GetRetained().State.ControllerState != RobControllerState.Running) {
                        return ApiControllerConnectionState.Supervised;
                    }
                    else {
                        return ApiControllerConnectionState.Connected;
                    }
                }
                else {
                    return ApiControllerConnectionState.Disconnected;
                }
            }
        }

        public System.Version RobotWareVersion {
            get { return _conn.ControllerInfo.RobotWareVersion; }
        }
    }
}
