/*
 * Runs modules in the order they were added and keeps one module's failures from affecting the
 * others. A module is marked active only if its Initialize call did not throw. Tick and level
 * events go through Invoke, which skips inactive modules, logs failures rate-limited to once every
 * 2 s per module and operation, and deactivates a module after five failures in a row. Level exit
 * also clears log rate limits.
 */
using System;
using System.Collections.Generic;
using PerformanceTrafficControl.Core;

namespace PerformanceTrafficControl.Modules
{
    internal sealed class TrafficControlModuleHost
    {
        private readonly TrafficControlModuleContext _context;
        private readonly List<ModuleSlot> _modules = new();

        internal TrafficControlModuleHost(TrafficControlModuleContext context)
        { _context = context; }
        internal void Add(ITrafficControlModule module)
        { _modules.Add(new ModuleSlot(module)); }
        internal void Initialize()
        {
            for (int i = 0; i < _modules.Count; i++) { var slot = _modules[i];
            try { slot.Module.Initialize(_context); slot.Active=true; TrafficControlLog.Info("Module initialized: " + slot.Module.Name + ".");} catch(Exception exception) { slot.Active=false; TrafficControlLog.Error("Module initialization failed: " + slot.Module.Name + ". Other modules will continue.", exception);} }
        }
        internal void Tick(float now, bool isInLevel) { for (int i=0;i<_modules.Count;i++){ var slot=_modules[i]; Invoke(slot,m=>m.Tick(now,isInLevel),"tick"); }}
        internal void OnLevelEntered() { for(int i=0;i<_modules.Count;i++){ var slot=_modules[i]; Invoke(slot,module=>module.OnLevelEntered(),"level enter"); }}
        internal void OnLevelExited()
        { for(int i=0;i<_modules.Count;i++){ var slot=_modules[i]; Invoke(slot,module=>module.OnLevelExited(),"level exit"); } TrafficControlLog.ClearRateLimits();}

        /// <summary>
        /// A successful call resets the fault count, so only consecutive failures count. The
        /// counter is shared across operations, so four tick failures followed by a level-exit
        /// failure disable the module.
        /// </summary>
        private static void Invoke(ModuleSlot slot,Action<ITrafficControlModule> action,string operation)
        {
            if (!slot.Active) return;
            try { action(slot.Module); slot.ConsecutiveFaults=0; }
            catch (Exception exception)
            {   slot.ConsecutiveFaults++;
                TrafficControlLog.InfoRateLimited("ModuleFault:"+slot.Module.Name+":"+operation,"Module "+slot.Module.Name+" failed during "+operation+": "+exception.Message,2f);
                if(slot.ConsecutiveFaults>=5){ slot.Active=false; TrafficControlLog.Error("Module disabled after repeated "+operation+" failures: "+slot.Module.Name+".",exception);} }
        }
        private sealed class ModuleSlot
        { internal ModuleSlot(ITrafficControlModule module){Module=module;}
          internal ITrafficControlModule Module {get;}
          /// <summary>
          /// False until Initialize succeeds, so a module that failed initialization is never
          /// invoked.
          /// </summary>
          internal bool Active {get;set;}
          internal int ConsecutiveFaults {get;set;} }
    }
}
