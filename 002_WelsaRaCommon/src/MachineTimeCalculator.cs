/*
 * Gathers timing, retry and paging statistics for storage calls into per-key totals and saves them
 * periodically. AddMachineTime adds each call to three records under m_lockData: one for the
 * domain name, one for the current process name and one shared OperationTimes record. When Run
 * finds the log time has passed, WriteStats swaps out the whole dictionary under the same lock,
 * divides the time sums by 1000 and hands the records to m_machineTimeDomain. Nothing is gathered
 * or written while CollectStats is false.
 */
using System;
using System.Collections.Generic;

using System.Diagnostics;
using WelsaRa.Common.SDB;

namespace WelsaRa.Common
{
	public class MachineTimeCalculator : WelsaRaThread
	{	
		public bool CollectStats { get; set; }
		
		/// <summary>
		/// The single shared instance; the private constructor means callers reach it only through
		/// GetInstance.
		/// </summary>
		private static readonly MachineTimeCalculator s_instance = new MachineTimeCalculator();
		
		/// <summary>
		/// Replaced by a new dictionary on each write, so each saved batch covers only the calls
		/// since the previous write.
		/// </summary>
		private Dictionary<string,MachineTimeItem> m_domainTime = new Dictionary<string, MachineTimeItem>();
		private MachineTimeDomain m_machineTimeDomain = new MachineTimeDomain();
		private DateTime m_nextLogTime = new DateTime();
		/// <summary>
		/// Start of the current reporting window, from which WriteStats computes LogInterval.
		/// </summary>
		private DateTime m_lastLogTime = new DateTime();
		private object m_lockData = new object();
		/// <summary>
		/// Gap between writes after the first; the constructor schedules the first write one minute
		/// out.
		/// </summary>
		private int m_logInterval = 600; // seconds
		
		private MachineTimeCalculator()
		: base("MachineTimeCalculator",2000)
		{
			m_lastLogTime = DateTime.Now;
			m_nextLogTime=DateTime.Now.AddMinutes(1);
		}
		
	    static MachineTimeCalculator()
	    {	   
	    }
		
		#region Public Methods
		public static MachineTimeCalculator GetInstance()
		{
			return s_instance;
        }
		
		public void AddMachineTime(
			string fullDomainName, string operation, double SDBMachineTime, int queryTime, int workAddedTime,int retries,int nextTokenCount)
		{
			if(CollectStats)
			{
				string awsDomainName = string.Empty;
				// Drops the last hyphen and what follows, so "orders-3" is counted as "orders"; a
				// name with no hyphen, or whose only hyphen is at index 0, is kept whole.
				int idx = fullDomainName.LastIndexOf('-');
				if(idx>0)
				{
					awsDomainName=fullDomainName.Substring(0,idx);
				}
				else
				{
					awsDomainName=fullDomainName;
				}
				// Negative page counts are clamped to zero before they reach SelectNextToken.
				if(nextTokenCount < 0)
				{
					nextTokenCount=0;
				}
				long machineTimeMS = CalculateSDBTime(SDBMachineTime);
				
				
				// WriteStats swaps the dictionary under this same lock, so updates never land in a
				// dictionary being saved; GetMachineTime depends on the lock being held.
				lock(m_lockData)
				{
					MachineTimeItem machineTime;
				
					// Domain
					machineTime=GetMachineTime(awsDomainName);
					UpdateMachineTime(machineTime,operation,machineTimeMS,workAddedTime,queryTime,retries,nextTokenCount);
				
					// App
					string processName= Process.GetCurrentProcess().ProcessName;
					machineTime=GetMachineTime(processName);
					UpdateMachineTime(machineTime,operation,machineTimeMS,workAddedTime,queryTime,retries,nextTokenCount);
				
					// All operations
					machineTime=GetMachineTime("OperationTimes");
					UpdateMachineTime(machineTime,operation,machineTimeMS,workAddedTime,queryTime,retries,nextTokenCount);
				}
			}
		}
		#endregion
		
		#region Overriden Methods
		protected override void Run()
		{
			if(CollectStats)
			{
				// Once the due time passes, the stats are written and the next write is set
				// m_logInterval seconds ahead; calls in between do nothing.
				if(m_nextLogTime <= DateTime.Now)
				{
					//log the stats
					WriteStats();
				
					// The old due time becomes the window start, so the next LogInterval also
					// counts any delay between that due time and the actual write.
					m_lastLogTime=m_nextLogTime;
					m_nextLogTime=DateTime.Now.AddSeconds(m_logInterval);
				}
			}
		}
		
		protected override void EndRun()
		{
			
		}
		#endregion
		
		#region Private Methods
		private void WriteStats()
		{
			Dictionary<string,MachineTimeItem> dataCopy=null;
			// Swapping under the lock lets the conversion and save below run without it, while new
			// calls fill the fresh dictionary.
			lock(m_lockData)
			{
				dataCopy = m_domainTime;
				m_domainTime = new Dictionary<string, MachineTimeItem>();
			}
			// change count and array to savable format
			
			// How long is the interval
			int logInterval = (int)(System.DateTime.Now - m_lastLogTime).TotalSeconds;
			
			List<MachineTimeItem> itemList = new List<MachineTimeItem>();
			
			foreach(KeyValuePair<string,MachineTimeItem> item in dataCopy)
			{
				// Records are changed in place; they are no longer reachable through m_domainTime,
				// so no other thread updates them.
				MachineTimeItem mt = item.Value;
				mt.LogInterval=logInterval;
				// Time sums are divided by 1000 with truncation, e.g. 2999 becomes 2; counts,
				// retries and SelectNextToken are saved unchanged.
				mt.Add = ConvertToS(mt.Add);
				mt.AddActualTime = ConvertToS(mt.AddActualTime);
				mt.AddQueueTime = ConvertToS(mt.AddQueueTime);
				mt.BatchAdd = ConvertToS(mt.BatchAdd);
				mt.BatchActualTime = ConvertToS(mt.BatchActualTime);
				mt.BatchAddQueueTime = ConvertToS(mt.BatchAddQueueTime);
				mt.ConditionalAdd = ConvertToS(mt.ConditionalAdd);
				mt.ConditionalAddActualTime = ConvertToS(mt.ConditionalAddActualTime);
				mt.ConditionalAddQueueTime = ConvertToS(mt.ConditionalAddQueueTime);
				mt.Get = ConvertToS(mt.Get);
				mt.GetActualTime = ConvertToS(mt.GetActualTime);
				mt.GetQueueTime = ConvertToS(mt.GetQueueTime);
				mt.Select = ConvertToS(mt.Select);
				mt.SelectActualTime = ConvertToS(mt.SelectActualTime);
				mt.SelectQueueTime = ConvertToS(mt.SelectQueueTime);
				mt.Delete = ConvertToS(mt.Delete);
				mt.DeleteActualTime = ConvertToS(mt.DeleteActualTime);
				mt.DeleteQueueTime = ConvertToS(mt.DeleteQueueTime);
				mt.Total = ConvertToS(mt.Total);
				
				itemList.Add(mt);
			}
			
			dataCopy=null;
			
			// save to SDB
			m_machineTimeDomain.AddAndReplaceItems(itemList);
			itemList=null;
		}
		
		/// <summary>
		/// Every call goes into the totals; the operation string picks the per-operation fields,
		/// and an unknown operation updates only Total, TotalRetries and TotalCount.
		/// </summary>
		private void UpdateMachineTime(MachineTimeItem machineTime, string operation, long sdbTime, long workAddedTime, long queryTime, int retries,int nextTokenCount)
		{
			// App, Domain name or operation name and totals
			long queueTime = workAddedTime - queryTime;
			
			// could be these totals are not that usefull
			machineTime.Total+=sdbTime;
			machineTime.TotalRetries+=retries;
			machineTime.TotalCount+=1;
			
			switch(operation)
			{
			case "AddItem":
				machineTime.Add+=sdbTime;
				machineTime.AddCount+=1;
				machineTime.AddActualTime+=workAddedTime;
				machineTime.AddQueueTime+=queueTime;
				machineTime.AddRetries+=retries;
				break;
			case "BatchAdd":
				machineTime.BatchAdd+=sdbTime;
				machineTime.BatchAddCount+=1;
				machineTime.BatchActualTime+=workAddedTime;
				machineTime.BatchAddQueueTime+=queueTime;		
				machineTime.BatchAddRetries+=retries;
				break;
			case "ConditionalAddItem":
				machineTime.ConditionalAdd+=sdbTime;
				machineTime.ConditionalAddCount+=1;
				machineTime.ConditionalAddActualTime+=workAddedTime;
				machineTime.ConditionalAddQueueTime+=queueTime;	
				machineTime.ConditionalAddRetries+=retries;
				break;
			case "GetItem":
				machineTime.Get+=sdbTime;
				machineTime.GetCount+=1;
				machineTime.GetActualTime+=workAddedTime;
				machineTime.GetQueueTime+=queueTime;		
				machineTime.GetRetries+=retries;
				break;
			case "Select":
				machineTime.Select+=sdbTime;
				machineTime.SelectCount+=1;
				machineTime.SelectActualTime+=workAddedTime;
				machineTime.SelectQueueTime+=queueTime;		
				machineTime.SelectRetries+=retries;
				// Select is the only operation that adds nextTokenCount.
				machineTime.SelectNextToken+=nextTokenCount;
				break;
			case "DeleteItem":
				machineTime.Delete+=sdbTime;
				machineTime.DeleteCount+=1;
				machineTime.DeleteActualTime+=workAddedTime;
				machineTime.DeleteQueueTime+=queueTime;
				machineTime.DeleteRetries+=retries;
				break;
			}
		}
		
		/// <summary>
		/// Returns the record for a key, creating and storing a zeroed one on first use; the
		/// dictionary is not locked here, so callers must hold m_lockData.
		/// </summary>
		private MachineTimeItem GetMachineTime(string domainName)
		{
			MachineTimeItem machineTime = null;
			if(!m_domainTime.TryGetValue(domainName, out machineTime))
			{
				machineTime = new MachineTimeItem();
			
				// Init - I am doing this so all values are present in the log files
				// even when the value is 0
				machineTime.Domain = domainName;
				machineTime.Add = 0;
				machineTime.AddCount = 0;
				machineTime.AddActualTime = 0;
				machineTime.AddQueueTime = 0;
				machineTime.AddRetries = 0;
				machineTime.ConditionalAdd = 0;
				machineTime.ConditionalAddCount = 0;
				machineTime.ConditionalAddActualTime=0;
				machineTime.ConditionalAddQueueTime=0;
				machineTime.ConditionalAddRetries = 0;
				machineTime.BatchAdd = 0;
				machineTime.BatchAddCount = 0;
				machineTime.BatchActualTime = 0;
				machineTime.BatchAddQueueTime=0;
				machineTime.BatchAddRetries = 0;
				machineTime.Get = 0;
				machineTime.GetCount = 0;
				machineTime.GetActualTime = 0;
				machineTime.GetQueueTime = 0;
				machineTime.GetRetries = 0;
				machineTime.Select = 0;
				machineTime.SelectCount = 0;
				machineTime.SelectActualTime = 0;
				machineTime.SelectQueueTime = 0;
				machineTime.SelectRetries = 0;
				machineTime.SelectNextToken=0;
				machineTime.Delete = 0;
				machineTime.DeleteCount = 0;
				machineTime.DeleteActualTime = 0;
				machineTime.DeleteQueueTime = 0;
				machineTime.DeleteRetries = 0;
				machineTime.Total=0;
				machineTime.TotalCount=0;
				machineTime.TotalRetries=0;
				
				m_domainTime.Add(domainName,machineTime);				
			}
			return machineTime;
		}
		
		private long CalculateSDBTime(double hours)
		{
			// Box usage is in hours: 0.5 becomes 1800000 ms. The cast to long truncates any fraction.
			double ret = hours*60.0*60.0*1000.0;
			
			return (long)ret;
		}
		
		private long ConvertToS(long timeInMS)
		{
			return timeInMS/1000;
		}
		#endregion
	}
}
