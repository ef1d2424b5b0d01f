using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Management.Automation;
using System.Management.Automation.Internal;
using System.Management.Automation.Runspaces;
using System.Management.Automation.Host;
using System.Runtime.InteropServices;

namespace informant_cmdlet
{
    /// <summary>
    /// Class to store name-index mapping for one container.
    /// The class is public as it is used as member.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("d4c8c88e-1a29-483a-8c99-42074382d1d4")]
    public class NameIndexArray
    {
        public readonly string[] names;
        public readonly int[] indexes;

        /// <summary>
        /// Converts dynamic arrays to static arrays.
        /// Used to simplify client side handling.
        /// </summary>
        public NameIndexArray(List<string> lNames, List<int> lIndexes)
        {
          // Both arrays are copied in the same order, so names[i] pairs with indexes[i].
          names = lNames.ToArray();
          indexes = lIndexes.ToArray();
        }
    }

    /// <summary>
    /// This class created and registered as in-proc server for our COM object.
    /// </summary>
    public class CmdletObjectCache: iCmdletClass
    {
        /// <summary>
        /// Stores data from init.
        /// </summary>
        private uint                             myQueryKeepAlive;
        private uint                             myInstanceTimeSpan;
        private uint                             myMinimumQueryRate;
        private uint                             myCmdletQueryTimeout;
        private RunspaceConfiguration            myRunspaceConfiguration;

        /// <summary>
        /// Per Cmdlet one instances of cache.
        /// </summary>
        private Dictionary<string,
          PSInstanceCache> myCommandMap = new Dictionary<string,
          PSInstanceCache>();

        /// <summary>
        /// We store name-index mapping per cmdlet
        /// to optimize getInstanceMapping calls.
        /// </summary>
        private Dictionary<string,
          NameIndexArray> myInstancesMap = new Dictionary<string,
          NameIndexArray>();

        /// <summary>
        /// Acturally constructor method of iCmdletClass aka constructor.
        /// However all COM interfaces do not use constructors,
        /// as COM does not support it.
        /// Called from performance tool when the tool calls
        /// ::CoCreateInstance on our local COM server.
        /// </summary>
        public void init(uint queryKeepAlive,
                         uint getInstanceTimeSpan,
                         uint minimumQueryRate,
                         uint cmdletQueryTimeout,
                         string scriptAddIn)
        {
            myQueryKeepAlive     = queryKeepAlive;
            myInstanceTimeSpan   = getInstanceTimeSpan;
            myMinimumQueryRate   = minimumQueryRate;
            myCmdletQueryTimeout = cmdletQueryTimeout;

            myRunspaceConfiguration = RunspaceConfiguration.Create();
            // A snap-in is added only when a non-empty name is given.
            if (scriptAddIn != null && scriptAddIn.Length > 0)
            {
              PSSnapInException pex;
              myRunspaceConfiguration.AddPSSnapIn(scriptAddIn, out pex);
            }
        }

        public object getValue(string command, string property, int instance)
        {
          PSInstanceCache cmd;
          DateTime dt = DateTime.Now;
          // Handle timeouts for Get-Service or other slowly generating PSOjects
          // 2100 and 1000 are defaults as defined in Performance
          // QueryKeepAlive REG_DWORD in MILLISECONDS 2100 default
          // InstanceTimeSpan REG_DWORD in MILLISECONDS 1000 default
          if (!myCommandMap.TryGetValue(command, out cmd) ||
               (dt - cmd.creationTime).TotalMilliseconds > myInstanceTimeSpan ||
               (dt - cmd.lastQueryTime).TotalMilliseconds > myQueryKeepAlive)
          {
            // Dropping the mapping makes hasInstancesChanged return true for this command until
            // getInstanceMapping runs again.
            myInstancesMap.Remove(command);
            if (cmd != null)
            {
              cmd.Dispose(); // It closes runspace and removes command remains
              myCommandMap.Remove(command);
            }
            myCommandMap[command] = cmd = new PSInstanceCache(myRunspaceConfiguration, command);
          }
          // The object is fetched before the "#" check, so "#" still throws past the last object
          // and can end the enumeration in getInstanceMapping.
          PSInstance psInstance = cmd.Get(instance, myCmdletQueryTimeout);

          // if -instance #
          if (property == "#")
          {
            return instance;
          }
          
          return psInstance.get(property, myMinimumQueryRate);
        }

        // Mark instances changed only once per cmdlet per runspace
        // We can save time not checking anything else if we know
        // there is no instance mapping found.
        public bool hasInstancesChanged(string command)
        {
          return !myInstancesMap.ContainsKey(command);
        }

        public void getInstanceMapping(string command, string property, out string[] names, out int[] indexes)
        {
          NameIndexArray nia = null;
          if (!myInstancesMap.TryGetValue(command, out nia))
          {
            List<string> lNames = new List<string>();
            List<int>    lIndexes = new List<int>();
            try
            {
              // This loop ends when PSInstanceCache.Get throws the end of pipeline. A null name is
              // listed as an empty string.
              for(int instance = 1;;instance++)
              {
                lNames.Add(Convert.ToString(getValue(command, property, instance)));
                // Indexes match getValue's 1-based instance numbers. For example, three objects
                // give indexes {1, 2, 3} with their names in the same order.
                lIndexes.Add(instance);
              }
            }
            catch (COMException ex) when (ex.ErrorCode == PSInstanceCache.WBEM_S_FALSE)
            {
              // Only the end of pipeline ends the listing. Other errors, such as a timeout or an
              // invalid property, reach the caller, and no mapping is kept.
            }
            nia = new NameIndexArray(lNames, lIndexes);
            // The mapping is kept until getValue rebuilds this command's cache.
            myInstancesMap[command] = nia;
          }
          names = nia.names;
          indexes = nia.indexes;
        }
    }

    /// <summary>
    /// Class to cache PSInstances
    /// Not public as not used anywhere else.
    /// </summary>
    class PSInstance
    {
      protected PSObject              myPSObject;
      protected DateTime              myLastRefreshTime = DateTime.Now;

      public PSInstance(PSObject pso)
      {
          myPSObject = pso;
      }

      public object get(string property, uint minimumQueryRate)
      {
          PSMethodInfo meth = myPSObject.Methods["Refresh"];
          if(meth != null)
          {
              // The refresh runs only if the object has a Refresh method and more than
              // minimumQueryRate ms have passed. The timer starts when the instance is created, so
              // a read soon after creation does not refresh.
              if((DateTime.Now - myLastRefreshTime).TotalMilliseconds > minimumQueryRate)
              {
                  myLastRefreshTime = DateTime.Now;
                  meth.Invoke();
              }
          }

          PSMemberInfo mbr = myPSObject.Members[property];
          if (mbr == null)
          {
            // An unknown property is reported to the COM caller as an HRESULT error.
            throw new COMException("Invalid property '" + property + "'", unchecked((int)0x80041031));
          }
          // Get-Counter can handle only following property formats:
          // 1) Primitive types = int, bool ...
          // 2) System.DateTime
          // 3) System.Decimal
          object val = mbr.Value;
          if (val != null)
          {
            Type type = val.GetType();
            // Values of other types are returned as their string form, while null is returned as
            // it is.
            if (!type.IsPrimitive && type != typeof(System.DateTime) && type != typeof(System.Decimal))
            {
              val = val.ToString();
            }
          }
          return val;
        }
    }

    /// <summary>
    /// Class to store PSInstances per Runspace
    /// Not public as not used anywhere else.
    /// </summary>
    class PSInstanceCache
    {
        public const int WBEM_S_FALSE = 1;
        protected const int WBEM_E_TIMED_OUT = unchecked ((int)0x80041069);

        protected Pipeline  myPipeline;
        protected Runspace  myRunspace;
        public DateTime     creationTime = DateTime.Now;
        public DateTime     lastQueryTime = DateTime.Now;
        protected Collection<PSInstance> myPSInstances = new Collection<PSInstance>();

        public PSInstanceCache(RunspaceConfiguration rc, string command)
        {
            myRunspace = RunspaceFactory.CreateRunspace(rc);
            myRunspace.Open();
            myPipeline = myRunspace.CreatePipeline(command);
            // Closing input means the command does not wait for pipeline input and can run to
            // completion.
            myPipeline.Input.Close();
            // The command runs asynchronously, so Get can read objects as they are produced.
            myPipeline.InvokeAsync();
        }

        public void Dispose()
        {
            // The cached objects are dropped before the runspace is closed.
            myPSInstances.Clear();
            _Dispose();
        }

        /// <summary>
        /// This is null-safe and can be called again after the pipeline has ended.
        /// </summary>
        private void _Dispose()
        {
          if(myPipeline != null)
          {  
            myPipeline.Dispose();
            myPipeline = null;
          }
          if(myRunspace != null)
          {
            myRunspace.Dispose();
            myRunspace = null;
          }
        }

        public PSInstance Get(int instance, uint cmdletQueryTimeout)
        {
          for(;;)
          {
            // Instances are 1-based, so instance N is at position N-1. Objects already read are
            // served from the cache, and the pipeline is read only until the count reaches N.
            if (myPSInstances.Count >= instance)
            {
                // Only a successful lookup counts as a query for the QueryKeepAlive check in
                // getValue.
                lastQueryTime = DateTime.Now;
                return myPSInstances[instance - 1];
            }
            // The pipeline was already released after an earlier end of output, so every later
            // request past the cached count ends the same way.
            if (myPipeline == null)
            {
                throw new COMException("End of pipeline", WBEM_S_FALSE);
            }
            if (myPipeline.Output.EndOfPipeline)
            {
                // The runspace is released as soon as output ends, while the objects already read
                // stay available for lower indexes.
                _Dispose();
                throw new COMException("End of pipeline", WBEM_S_FALSE);
            }
            // When myPipeline.Output.WaitHandle is set then EndOfPipeline is TRUE.
            // Pipeline close is a way to interrupt Start-Sleep for example.
            // Usually we do not close input, so the following is rare
            if (!myPipeline.Output.WaitHandle.WaitOne((int)cmdletQueryTimeout))
            {
                throw new COMException("Cmdlet pipeline reader timed out", WBEM_E_TIMED_OUT);
            }
            PSObject pso;
            // Read can return null or, once output has ended, AutomationNull.Value when no object
            // is available; neither is an object, so the loop goes round and checks the count and
            // end of output again.
            if((pso = myPipeline.Output.Read()) != null && pso != AutomationNull.Value)
            {
                myPSInstances.Add(new PSInstance(pso));
            }
          }
        }
    }

    /// <summary>
    /// Our class cannot be simple class. 
    /// As we want to use it as local Out-Of-Process COM server the class interface
    /// must be explicitely defined as aus interface.
    /// You can use existing GUIDs or use "uuidgen.exe /c" to create new ones
    /// or your publisher GUID block "uuidgen.exe /n10 /o guids.txt".
    /// </summary>
    [Guid("60637d96-a5ab-485b-b9e9-17a370857e7f")]
    public interface iCmdletClass
    {
        void init(uint queryKeepAlive,
                  uint getInstanceTimeSpan,
                  uint minimumQueryRate,
                  uint cmdletQueryTimeout,
                  string scriptAddIn);
        object getValue(string command,
                        string property,
                        int instance);
        bool hasInstancesChanged(string command);
        void getInstanceMapping(string command,
                                string property,
                                out string[] names,
                                out int[] indexes);
    }
}
