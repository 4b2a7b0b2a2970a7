/******************************************************************************

Component.cs - implements the Component Task State Machine 

****************************************************************************/

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Threading;

using Qualevex.BTIF;
using Qualevex.Utilities;

namespace Qualevex.Component
{
	/// <summary>
	/// Abstract base for a component that runs a task state machine on the thread that calls
	/// main(). That loop handles a pending reset by calling initialize(), which moves the state to
	/// READY or CRASHED; run() and stop() switch between READY and ACTIVE, and while ACTIVE
	/// task_loop() runs about once per _task_period seconds. Every pass also services _iserver, so
	/// init_iserver must be called before main. load_config fills the supervisor and log server
	/// names and the rate; the names only take effect when the next reset runs initialize().
	/// Messages go to the syslog file and, once that client is registered, to the log server
	/// client.
	/// </summary>
	public abstract class Component
	{
		public const string CFG_SIFFIX = ".cfg";
		public const string LOG_SUFFIX = "*.log";

		protected string _name;	// this components name

		protected abstract void task_loop();

        protected string _base_dir_path = "";
		/// <summary>
		/// Shared by load_config, save_config, the load_required_cfg_val helpers and get_cfg_dir,
		/// so a save writes back to whichever file was last loaded.
		/// </summary>
		protected ConfigurationFile _cfg_file = new ConfigurationFile();
		private string _component_version = "";
		protected bool _configured = false;	// Have we loaded our configuration
		/// <summary>
		/// log_msg(string) passes NONE as its level, so with this default those messages still pass
		/// the &lt;= test in log_msg.
		/// </summary>
		protected IComponent_ENUMS.LOG_LEVEL _log_level = IComponent_ENUMS.LOG_LEVEL.NONE;
		
		/// <summary>
		/// Set by kill() and checked once per pass of main, so the loop ends after the pass in
		/// progress.
		/// </summary>
		protected bool _exit = false;
		/// <summary>
		/// Keyed by IFName; adding a client under an existing name replaces the old entry.
		/// </summary>
		protected Dictionary<string, ComponentIF> _iclients = new Dictionary<string,ComponentIF>();
		/// <summary>
		/// A request flag: reset() sets it and main clears it on its next pass before calling
		/// initialize().
		/// </summary>
		protected bool _initialize = false;
		/// <summary>
		/// Serviced on every pass of main whatever the state is.
		/// </summary>
		protected ComponentIFS _iserver=null;
		protected Syslog _log_file=null;
        protected int _priority = 0;
        protected IComponent_ENUMS.COMPONENT_STATE _state = IComponent_ENUMS.COMPONENT_STATE.CTSM_NOT_INITIALIZED;

		protected string _supervisor_name="";
		protected string _logserver_name = "";

		/// <summary>
		/// Kept between 0.001 and 100 seconds by set_update_rate.
		/// </summary>
		protected double _task_period = 1.0;	// in seconds
		
		/// <summary>
		/// Does not set _name or _log_file; only the three-string constructor sets them, and that
		/// is the one factory looks up.
		/// </summary>
		protected Component( )
		{
			Process cp = Process.GetCurrentProcess();
			_component_version = cp.MainModule.FileVersionInfo.FileVersion;
		}

		/// <summary>
		/// The version comes from the process's main module, so it is the host executable's file
		/// version rather than this class's assembly.
		/// </summary>
		public Component(string name, string logPath, string cfgPath )
		{
			_name = name;

			_log_file = new Syslog(logPath);
	
			Process cp = Process.GetCurrentProcess();
			_component_version = cp.MainModule.FileVersionInfo.FileVersion;
		}

		~Component()
		{
		}
		/// <summary>
		/// The client is initialized before it is stored, so one whose initialize() throws is never
		/// added.
		/// </summary>
		protected void add_iclient(ComponentIF cif)
		{
			if (cif == null)
			{
				throw new System.Exception("Component::add_iclient : tried to add null client");
			}
            cif.initialize();
            cif.MaxWaitMillis = 1000;
			_iclients[cif.IFName] = cif;
		}

		/// <summary>
		/// Does nothing when no client has that name.
		/// </summary>
		protected void remove_iclient(String ifname)
		{
			ComponentIF cii = get_iclient(ifname);
			if (cii != null)
			{
				_iclients.Remove(ifname);
				cii = null;
			}
		}
	
		protected ComponentIF get_iclient(String ifname)
		{
			if (_iclients.ContainsKey(ifname))
				return _iclients[ifname];

			return null;
		}

		protected void clear_interfaces()
		{
			_iclients.Clear();
		}

		public void display_all_config_vals()
		{
			// The implementing component can have this method write components to the syslog.
		}

		/// <summary>
		/// Returns false if ifs.initialize() throws, but _iserver still refers to ifs in that case;
		/// a null ifs also gives false.
		/// </summary>
		protected bool init_iserver(ComponentIFS ifs)
		{
			bool rv = true;

			try
			{
				if (_iserver != null)
				{
					_iserver = null;
				}
				_iserver=ifs;
				_iserver.initialize();
			}
			catch 
			{
				rv = false;
			}

			return rv;
		}

        /// <summary>
        /// Returns false if building or adding a client throws; main turns false into CRASHED.
        /// </summary>
        protected virtual bool initialize()
        {
            bool rv = true;
            try
            {
                // Old clients are removed first, under whatever names they were added, so a reset
                // drops the supervisor and log server links before reconnecting under the names now
                // loaded from the configuration.
                foreach (ComponentIF old in new List<ComponentIF>(_iclients.Values))
                    if (old is SupervisorIF || old is LogServerIF)
                        remove_iclient(old.IFName);

                add_iclient(new SupervisorIF(_supervisor_name));
                add_iclient(new LogServerIF(_logserver_name));
            }
            catch
            {
                rv = false;
            }
            // If the log server client was added above, this message is also forwarded to it.
            log_msg("initialize() completed");
            return rv;
        }

		public IComponent_ENUMS.COMPONENT_STATE get_state()
		{
			return _state;
		}
		
		public string get_name()
		{
			return _name;
		}

		/// <summary>
		/// Example: FREQ 10 gives a period of 0.1 s; 0.005 or 2000 throws.
		/// </summary>
		protected void set_update_rate(double Hz)
		{
			if (Hz >= 0.01 && Hz <= 1000.0)
				_task_period = 1.0 / Hz;
			else
				throw new System.Exception("set_update_rate: input out of range (" + Hz.ToString());
		}

		/// <summary>
		/// p must hold exactly three strings in the order name, logPath, cfgPath; an exception
		/// inside the constructor arrives wrapped by Invoke, which is why main&lt;T&gt; reports
		/// InnerException.
		/// </summary>
		public static T factory<T>(List<string> p) where T : Component , new()
		{
            ConstructorInfo constructor = typeof(T).GetConstructor(new Type[] { typeof(string), typeof(string), typeof(string) });

            return (T)constructor.Invoke(p.ToArray() );
		}

        /// <summary>
        /// Any failure to build or run the component is written to standard error and not thrown on,
        /// since each component may run on a thread of its own.
        /// </summary>
        public static void main<T>( List<string> pl ) where T : Component, new()
		{
			try 
			{
                T my_component = factory<T>(pl);
				my_component.main();
			}
			catch (System.Exception e)
			{
				Console.Error.WriteLine("Component.main<" + typeof(T).Name + "> failed : " + (e.InnerException ?? e).Message);
			}
		}

		/// <summary>
		/// Runs until kill(); a reset is handled at the top of each pass, before the ACTIVE check.
		/// </summary>
		public virtual void main()
		{
			log_msg( "entering Component::main" );
			
			// Each component has it's own main thread, so catch exceptions right here.
			try 
			{
				Qualevex.Utilities.Timer ts = new Qualevex.Utilities.Timer();
				ts.Start();
				double curr_time, loop_time = ts.Elapsed();

				while (!_exit)
				{
					if (_initialize) 
					{
						_initialize = false;
						if (initialize()==true)
						{
							// We started clean so we go into READY state (Supervisor calls RUN)
							_state = IComponent_ENUMS.COMPONENT_STATE.CTSM_READY;
						} 
						else 
						{
							// We shouldn't end up here, but incase we do go hang out in our crash loop
							_state = IComponent_ENUMS.COMPONENT_STATE.CTSM_CRASHED;
						}
					}

					if (_state == IComponent_ENUMS.COMPONENT_STATE.CTSM_ACTIVE) 
					{
                        curr_time = ts.Elapsed();
						// Strictly greater, and loop_time moves to the time the check ran, so with
						// a 0.1 s period and a check at 0.13 s the next run waits until after 0.23
						// s; lateness is not caught up.
						if (curr_time - loop_time > _task_period)
						{
							loop_time = curr_time;
							task_loop();
						}
					}
					// Service our registered IF clients
                    _iserver.service_interface();

					// yield the rest of this thread's time slice
					Thread.Sleep(0);
				}
			} 
			catch (System.Exception e) 
			{
				// An exception from task_loop or service_interface ends the loop for good;
				// initialize() catches its own.
				log_msg("Component::main Error: " + e.Message);
			}
			log_msg("QUITTING MAIN COMPONENT THREAD - INTERFACES NO LONGER SERVICED");
		}

        protected virtual void load_required_cfg_val( string pname, out int  I)
        {
            I = 0;
            if (!_cfg_file.GetConfigVal(pname, ref I))
            {
                throw new System.Exception("cfg file missing " + pname + "definition");
            }
        }

        protected virtual void load_required_cfg_val( string pname, out double  D)
        {
            D = 0;
            if (!_cfg_file.GetConfigVal(pname, ref D))
            {
                throw new System.Exception("cfg file missing " + pname + "definition");
            }
        }
        protected virtual void load_required_cfg_val(string pname, ref string s)
        {
            if( !_cfg_file.GetConfigVal(pname, ref s) )
            {
                throw new System.Exception("cfg file missing " + pname + "definition");
            }
        }

		/// <summary>
		/// Only READY becomes ACTIVE; any other state just logs, and the return is 0 either way.
		/// </summary>
		public virtual int run()
		{
			if (_state == IComponent_ENUMS.COMPONENT_STATE.CTSM_READY) 
			{
				_state = IComponent_ENUMS.COMPONENT_STATE.CTSM_ACTIVE;
				log_msg("run() set component to RUNNING state");
			}
			else 
			{
				log_msg("run() -- can't start component, illegal state");
			}

			return 0;
		}
		
		/// <summary>
		/// Only ACTIVE goes back to READY; the main loop keeps servicing interfaces in READY.
		/// </summary>
		public virtual int stop()
		{
			if (_state == IComponent_ENUMS.COMPONENT_STATE.CTSM_ACTIVE) 
			{
				_state = IComponent_ENUMS.COMPONENT_STATE.CTSM_READY;
				log_msg("stop() set component to READY state");
			}
			else 
			{
				log_msg("stop() -- can't stop component, illegal state");
			}
            
			return 0;
		}

		/// <summary>
		/// Accepted in every state except ACTIVE, CRASHED included; the work happens on main's next
		/// pass, and initialize() reconnects using the names from the last load_config.
		/// </summary>
		public virtual int reset()
		{
			// Force a reload of the configuration and reset interface
			if (_state != IComponent_ENUMS.COMPONENT_STATE.CTSM_ACTIVE)
				_initialize = true;
			else
				log_msg("Component::Reset -- illegal state, cannot perform reset");

            return 0;
		}

		public virtual int kill()
		{
			log_msg("kill -- setting _exit to true");
			
			_exit = true;

			return 0;
		}

		public virtual int get_name(out string name)
		{
			name = _name;

			return 0;
		}
	
		/// <summary>
		/// The state is returned as its numeric enum value.
		/// </summary>
		public virtual int get_state(out int state)
		{
			state = (int)(_state);
			return 0;
		}

        /// <summary>
        /// Writes DEBUG_MODE and FREQ back before saving; FREQ is derived as 1 / _task_period, so a
        /// 0.1 s period is saved as 10.
        /// </summary>
        public virtual int save_config(string path, out int success)
        {
            // success is -1 on failure, as in load_config, beside the -1 return.
            success = 0;

            try
            {
                if( !_cfg_file.EditConfigVal("DEBUG_MODE", (int)_log_level) )
                    throw new System.Exception("DEBUG_MODE");

                // Unlike DEBUG_MODE, the result of this edit is not checked.
                _cfg_file.EditConfigVal("FREQ", 1.0 / _task_period);

                // An empty path saves over the file last loaded; any other path goes through
                // save_as with its flag set to true.
                if (path == "")
                {
                    if (_cfg_file.save() != ConfigurationFile.Error_code.CFG_SUCCESS)
                        throw new System.Exception("ConfigurationFile.save() failed.");
                }
                else 
                {
                    if (_cfg_file.save_as(path, true) != ConfigurationFile.Error_code.CFG_SUCCESS)
                        throw new System.Exception("ConfigurationFile.save_as() failed.");
                }
            }
            catch (System.Exception e)
            {
                this.log_msg("save_config : " + e.Message);
                success = -1;
                return -1;
            }

            return 0;
        }

        public virtual int delete_config(string path, out int success)
        {
            success = 1;
            return 0;
        }
        /**************************************************************************************
        \brief	loads the names of the interfaces with corresponding supervisors and data servers
        **************************************************************************************/
        public virtual int load_config(string path, out int success)
        {
            try
            {
                success = 0;

                // Cleared on entry and set again once every required value has loaded.
                _configured = false;

                // An empty path reloads the file already loaded.
                if (path == "") 
                {
                    if (_cfg_file.reload() != ConfigurationFile.Error_code.CFG_SUCCESS)
                    {
                        throw new System.Exception("no file specified");
                    }
                }
                else 
                {
                    if (_cfg_file.load(path) != ConfigurationFile.Error_code.CFG_SUCCESS)
                    {
                        throw new System.Exception("can't load " + path);
                    }
                }

                int DEBUG_MODE = 0;
                // DEBUG_MODE is optional and falls back to 0.
                _cfg_file.GetConfigValDefault("DEBUG_MODE", ref DEBUG_MODE, 0);
                _log_level = (IComponent_ENUMS.LOG_LEVEL)(DEBUG_MODE);

                if (!_cfg_file.GetConfigVal("SUPERVISORIF", ref _supervisor_name) )
                {
                    throw new System.Exception("SUPERVISORIF not specified");
                }
                if (!_cfg_file.GetConfigVal("LOGSERVERIF", ref _logserver_name) )
                {
                    throw new System.Exception("LOGSERVERIF not specified");
                }
				double d = 0;
				if (_cfg_file.GetConfigVal("FREQ", ref d)) 
				{
					set_update_rate(d);
				}
				else 
				{
					throw new System.Exception("No task loop freq specified in CFG file. Add a FREQ = val to config");
				}
				_configured = true;
			}
			catch (System.Exception e)
			{
				log_msg("Component.load_config() failed : " + e.Message);
				success = -1;
			}
            return 0;
		}

		protected void log_msg(string msg)
		{
			log_msg(msg, (int)(IComponent_ENUMS.LOG_LEVEL.NONE));
		}

		/// <summary>
		/// msg_level is compared as an integer against the configured level; lower or equal levels
		/// are written.
		/// </summary>
		public virtual int log_msg(string str, int msg_level)
		{
			// If our debug setting allows us to write this object, write it!
			if( msg_level <= (int)_log_level) 
			{
				string syslog_entry = "<" + _name + ">:" + str;

				// Write fills logtag by reference, and that tag, not the text, is what goes to the
				// log server client.
				string logtag = null;
				_log_file.Write(syslog_entry, ref logtag, syslog_entry.Length);
				
				// Looked up by the current _logserver_name, so after a load_config that changes
				// the name, nothing is forwarded until a reset registers the new client.
				LogServerIF ds = (LogServerIF)get_iclient(_logserver_name);
				if (ds != null)
				{
					ds.add_log_msg(logtag);
				}
			}
			return 0;
		}

		public virtual int get_component_version(out string version)
		{
			version = _component_version;
			return 0;
		}

		/// <summary>
		/// Reports the directory from the configuration file object, whatever file it last loaded.
		/// </summary>
		public virtual int get_cfg_dir(out string cfg_path)
		{
			cfg_path = _cfg_file.GetCfgDirPath();
			return 0;
		}

		protected void set_priority(int priority)
		{
			_priority = priority;
		}
	}
}
