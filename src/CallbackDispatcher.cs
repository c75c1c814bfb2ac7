/*
 * Keeps an ordered list of actions for each string id: addCallback appends to the id's list,
 * creating it on first use, and the protected dispatchCallback runs that list in the order added.
 */
using System;
using System.Collections.Generic;

namespace Calbetra.Callbacks
{
    class CallbackDispatcher
    {
        private Dictionary<string, List<Action>> _callbacks = new Dictionary<string, List<Action>>();

        public void addCallback(string id, Action callback)
        {
            // The same action may be added twice and then runs twice per dispatch.
            if (!_callbacks.ContainsKey(id))
                _callbacks[id] = new List<Action>();
            _callbacks[id].Add(callback);
        }

        protected void dispatchCallback(string id)
        {
            List<Action> callbacks;
            // An id with no callbacks is skipped silently rather than throwing.
            if (_callbacks.TryGetValue(id, out callbacks))
                foreach (Action callback in callbacks)
                    callback();
        }
    }
}
