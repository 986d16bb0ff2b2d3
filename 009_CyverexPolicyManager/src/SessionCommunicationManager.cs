/*
 * Forwards session commands from the service to a named-pipe endpoint whose name is the string
 * form of an instance id. Each public method builds a fresh SessionClient, makes one remote call
 * inside the client's Using callback, and copies any reply out through a captured local.
 * Exceptions are logged through the service log and swallowed, so callers get a default result
 * (false or a newly constructed answer) instead of an exception. The only state shared between
 * methods is the instance id set at construction.
 */
using System;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.Proxies;

namespace Cyverex.PolicyManager
{
    class SessionCommunicationManager
    {
        /// <summary>
        /// Addresses the endpoint for every client built here; it is set once in the constructor
        /// and never reassigned.
        /// </summary>
        Guid _instanceId;

        public SessionCommunicationManager(Guid instanceId)
        {
            _instanceId = instanceId;
        }

        /// <summary>
        /// Each call returns a new client, so every operation in this class works through its own
        /// client rather than a shared one.
        /// </summary>
        public SessionClient GetSessionCallbackClient()
        {
            return new SessionClient(EndpointType.NetPipe,_instanceId.ToString(),0);
        }

        public bool Exit()
        {
            // Stays false when the call throws, so a false result means either that the remote
            // side answered false or that the exchange failed.
            bool ret = false;

            try
            {
                GetSessionCallbackClient().Using(channel =>
                {
                    ret = channel.Exit();
                });
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Error(ex,"Exit");
            }
            return ret;
        }

        public SessionSimpleAnwser PrepareSession(InitSessionInfo initInfo)
        {
            PolicyManagerWindowsService.GetLog().Trace("PrepareSession");
            // Created up front so a failed call still hands back a non-null answer with default
            // contents.
            SessionSimpleAnwser ret = new SessionSimpleAnwser();

            try
            {
                GetSessionCallbackClient().Using(channel =>
                {
                    ret = channel.PrepareSession(initInfo);
                });
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Error(ex, "PrepareSession");
            }

            return ret;

        }

        /// <summary>
        /// The remote call receives the InstanceId argument, not the _instanceId field used to
        /// address the endpoint, so the two values can differ.
        /// </summary>
        public SessionAnwser DoAction(ActionCommandEnum action, PolicyTaskInfo actionInfo,Guid InstanceId)
        {
            PolicyManagerWindowsService.GetLog().Trace("DoAction:{0}>>", action);

            SessionAnwser ret = new SessionAnwser();

            try
            {
                GetSessionCallbackClient().Using(channel =>
                {
                    ret = channel.DoAction(action, actionInfo, InstanceId);
                });
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Error(ex,"DoAction:");
            }
            return ret;
        }

        /// <summary>
        /// Returns nothing, so a caller cannot tell whether the request got through; failures show
        /// up only in the log.
        /// </summary>
        public void DoLongAction(ActionCommandEnum action, PolicyTaskInfo actionInfo)
        {
            PolicyManagerWindowsService.GetLog().Trace("DoLongAction");
            try
            {
                GetSessionCallbackClient().Using(channel =>
                {
                    channel.DoLongAction(action, actionInfo);
                });
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Error(ex, "DoLongAction");
            }
        }

        public void ResetCache(ResetCacheEnum type)
        {
            PolicyManagerWindowsService.GetLog().Trace("ResetCache:{0}", type);

            SessionAnwser ret = new SessionAnwser();

            try
            {
                GetSessionCallbackClient().Using(channel =>
                {
                    channel.ResetCache(type);
                });
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Error(ex,"ResetCache");
            }
        }

        public bool FreeSession()
        {
            // As in Exit, false covers both a refused free and a failed exchange.
            bool ret = false;

            try
            {
                GetSessionCallbackClient().Using(channel =>
                {
                    ret = channel.FreeSession();
                });
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Error(ex, "FreeSession");
            }

            return ret;
        }
    }
}
