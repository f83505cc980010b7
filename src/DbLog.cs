using ZALNERO.Atlas.Adapter.DataService;
using ZALNERO.Atlas.Interface;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace ZALNERO.Atlas.Adapter
{
	/// <summary>
	/// This class implements the IDbLog interface.
	/// Used to add entries to the LOG table in the DB.
	/// </summary>
	public class DbLog : IDbLog
	{
		private readonly IAtlasAdapter adapter;
		private readonly IAdapterModel adapterModel;

		/// <summary>
		/// Prefers the adapter given directly. Otherwise it reads the model's adapter on every
		/// access.
		/// </summary>
		private IAtlasAdapter Adapter => adapter ?? adapterModel.Adapter;

		/// <summary>
		/// Each constructor sets exactly one of adapter and adapterModel.
		/// </summary>
		public DbLog(IAtlasAdapter adapter)
		{
			this.adapter = adapter;
		}

		public DbLog(IAdapterModel adapterModel)
		{
			this.adapterModel = adapterModel;
		}

		/// <summary>
		/// Adds an Information entry.  No exceptions are sent,
		/// since this is supposed to be an informational message.
		/// </summary>
		/// <param name="operation">Create, Read, Update, Delete, or Query</param>
		/// <param name="referenceObject">Table affected</param>
		/// <param name="message">Information message</param>
		public void Info(Crud operation, PermissionObject referenceObject, string message, params object[] args)
		{
			// The skip check runs first, so skipped entries never touch the connection or the
			// service.
			if ( ShouldSkipManualLogging( operation, referenceObject ) )
			{
				return;
			}

			//Only pass on the information if it is a remote connection.
			//Otherwise do nothing and simply return silently, since exceptions should not be thrown anyway.
			if (!Adapter.ConnectedRemotely)
			{
				return;
			}

			// The timestamp uses local time, not UTC.
			Log log = new Log()
			{
				CreateDate = DateTime.Now.ToISO8601String(),
				Crud = ( int? )operation,
				Info = CreateMessage( message, args ),
				MachineName = System.Environment.MachineName,
				PatientId = Adapter.Service.CurrentPatientId,
				UserId = Adapter.Service.CurrentUserId,
				PermissionObjectId = ( int? )referenceObject,
				ApplicationId = this.Adapter.Application.Guid
			};
			Adapter.Entities.AddToLog( log );
			// SaveChanges sends the entry at once, so each call costs one round trip.
			Adapter.Entities.SaveChanges();
		}

		/// <summary>
		/// Adds an Information entry for an entity.
		/// </summary>
		/// <param name="operation">Create, Read, Update, Delete, or Query</param>
		/// <param name="referenceObject">Table affected</param>
		/// <param name="objectId">ID of the entity affected</param>
		/// <param name="message">Information message</param>
		public void Info(Crud operation, PermissionObject referenceObject, int objectId, string message, params object[] args)
		{
			if (ShouldSkipManualLogging(operation, referenceObject))
			{
				return;
			}

			//Only pass on the information if it is a remote connection.
			//Otherwise do nothing and simply return silently, since exceptions should not be thrown anyway.
			if ( !Adapter.ConnectedRemotely )
			{
				return;
			}

			Log log = new Log()
			{
				CreateDate = DateTime.Now.ToISO8601String(),
				Crud = ( int? )operation,
				Info = CreateMessage( message, args ),
				MachineName = System.Environment.MachineName,
				PatientId = Adapter.Service.CurrentPatientId,
				UserId = Adapter.Service.CurrentUserId,
				PermissionObjectId = ( int? )referenceObject,
				ObjectId = objectId,
				ApplicationId = Adapter.Application.Guid
			};
			Adapter.Entities.AddToLog( log );
			Adapter.Entities.SaveChanges();
		}

		/// <summary>
		/// Determines whether AtlasAdapter is set to log reads and updates to session records.
		/// </summary>
		/// <param name="crud">Input crud operation</param>
		/// <param name="referenceObject">Input reference object</param>
		/// <returns>True if AtlasAdapter is NOT set to log reads and updates for session records, otherwise False.</returns>
		private static bool ShouldSkipManualLogging(Crud crud, PermissionObject referenceObject)
		{
			// While AutomaticLogging is on, land pattern configuration and calibration records are
			// logged automatically, so only their Create entries are still written here. Every
			// other record type is always written.
			if ( AtlasAdapterSettings.AutomaticLogging && ( referenceObject == PermissionObject.LandPatternConfiguration || referenceObject == PermissionObject.Calibration ) )
			{
				// For example, an Update on Calibration with AutomaticLogging on returns true, and
				// the caller drops the entry.
				return !(crud is Crud.Create);
			}

			return false;

		}

		/// <summary>
		/// Creates RSL XML message using C# formatters to insert arguments into a message string.
		/// </summary>
		/// <param name="format">Input C# format string, which may include {1}, {2}, etc. markups.</param>
		/// <param name="args">Input list of arguments, which must match the {n} markups in the format string.</param>
		/// <returns>XML string defining the log message.</returns>
		private static string CreateMessage(string format, params object[] args)
		{
			// gets the list of {n} markups used in format string
			MatchCollection mc = Regex.Matches(format, @"(?<!\{)(?>\{\{)*\{\d(.*?)");
			IEnumerable<Match> matches = mc.OfType<Match>();
			IEnumerable<string> distinctValues = matches.Select(m => m.Value).Distinct();

			int numMarkups;
			if (distinctValues.Count() > 0)
			{

				// parse the values into ints and get the maximum (all should be the same, expected max is n-1 for n arguments)
				numMarkups = distinctValues.Select(m => int.Parse(m.Replace("{", string.Empty))).Max() + 1;
			}
			else
			{
				numMarkups = 0;
			}

			try
			{
				// The text is wrapped in CDATA, so "Saved {0}" with 5 becomes
				// <Message><![CDATA[Saved 5]]></Message>.
				return $"<Message><![CDATA[{string.Format(format, args)}]]></Message>";
			}
			catch (System.FormatException)
			{
				// If the format and arguments do not match, a fixed text is stored instead of
				// throwing, which keeps Info free of exceptions.
				return "TraceSourceLog: Invalid number of arguments";
			}
		}
	}
}
