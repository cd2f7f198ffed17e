/*
 * Stores data for the two message queues exchanged with the BCS side (FromBCS and ForBCS) and for
 * player and movement validation records in a SQLite database through Entity Framework Core. Every
 * read, update and delete passes through a club filter built from ClubId, so one database can hold
 * several clubs, or be used unfiltered when ClubId is blank. Queue readers select unprocessed rows
 * by command and session, and the Accept and Reset methods later mark them processed with a
 * timestamp. Every async save goes through SaveChangesWithRetryAsync, which stamps TimeUpdated on
 * modified rows and retries failed saves. Most write methods catch exceptions, log them to both
 * the debug and the error log, and report failure as false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using BellaLin.Quavovio.DataConnector.ScoringProgramClient;
using BellaLin.Quavovio.DataConnectorClasses.Entities;
using BellaLin.Framework.Net5.Extensions;
using BellaLin.Framework.Net5.Interfaces;
using BellaLin.Framework.Net5.Logging;
using Microsoft.EntityFrameworkCore;
using BellaLin.Quavovio.DataConnectorClasses.Interfaces;
using DataConnectorCommunicator = BellaLin.Quavovio.DataConnectorClasses.DataConnectorCommunicator;

namespace BellaLin.Quavovio.DataConnectorClasses.Data
{
	/// <summary>
	/// Abstract so that a derived context supplies the provider configuration, normally by calling
	/// UseSqlite with SqliteConnectionString in OnConfiguring.
	/// </summary>
	public abstract class DataConnectorContext : DbContext, IDataConnectorEventqueueContext, IDataConnectorValidationContext
	{
		/// <summary>
		/// The connection string used for creating DataConnectorContext instances that
		/// connect to the SQLite database.
		/// The SqliteConnectionString should be used in OnConfiguring in order to tell the OptionsBuilder how to access the database.
		/// Typical setup is this:
		///		public class XXXDataConnectorContext : DataConnectorContext
		///		{
		///			protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
		///			{
		///				optionsBuilder.UseSqlite(SqliteConnectionString);
		///			}
		///		}
		/// </summary>
		public static string SqliteConnectionString = $"DataSource={DataConnectorCommunicator.FullDatabasePath};Password=<database-password>;";
	
		/// <summary>
		/// Lets derived contexts be created without options; the database connection then has to be
		/// set up in OnConfiguring.
		/// </summary>
		protected DataConnectorContext()
		{
		}

		/// <summary>
		/// Club scope for all queries and for StoreRequest; leave it null or blank to work on every
		/// club's rows at once.
		/// </summary>
		public string ClubId { get; set; }

		/// <summary>
		/// False when the extension reports ClubId as null or whitespace; the club filter then
		/// matches every row.
		/// </summary>
		public bool IncludeClubIdInQueries => !ClubId.IsNullOrWhiteSpace();

		public DataConnectorContext(DbContextOptions<DataConnectorContext> options)
			: base(options)
		{
		}

		/// <summary>
		/// The synchronous save stamps TimeUpdated like the async path but makes a single attempt
		/// with no retry.
		/// </summary>
		public override int SaveChanges()
		{
			StampTimeUpdated();

			return base.SaveChanges();
		}

		/// <summary>
		/// Only entries in the Modified state are stamped; added rows keep whatever TimeUpdated the
		/// caller set. Every modified tracked entity type is assumed to have a property named
		/// TimeUpdated.
		/// </summary>
		private void StampTimeUpdated()
		{
			var entities = ChangeTracker.Entries().Where(e => e.State == EntityState.Modified).ToList();

			entities?.ForEach(e => { e.Property("TimeUpdated").CurrentValue = DateTime.Now; });
		}

		/// <summary>
		/// Routes the standard EF async save through the retry loop, so every SaveChangesAsync call
		/// in this class retries on failure.
		/// </summary>
		public override async Task<int> SaveChangesAsync(
			CancellationToken cancellationToken = default(CancellationToken))
		{
			return await SaveChangesWithRetryAsync(true, cancellationToken);
		}

		/// <summary>
		/// With retry set, a save is tried up to five times, 200 ms apart: the counter starts at 5
		/// and drops to 4, 3, 2 and 1 after the first four failures, then reaches 0 on the fifth,
		/// which rethrows. Without retry, the counter starts at 0, drops to -1 on the first
		/// failure, and the exception is rethrown at once. Each failure is logged before the
		/// decision to retry.
		/// </summary>
		public async Task<int> SaveChangesWithRetryAsync(
			bool retry,
			CancellationToken cancellationToken = default(CancellationToken))
		{
			StampTimeUpdated();

			var retryCounter = retry ? 5 : 0;

			// The loop ends only by returning a result or by rethrowing.
			while (retryCounter >= 0)
				try
				{
					var result = await base.SaveChangesAsync(cancellationToken);

					retryCounter = 0;
					return result;
				}
				catch (Exception e)
				{
					CompositeErrorLogger.Error(e);

					if (--retryCounter <= 0)
						throw;

					await Task.Delay(200);
				}

			return 0;
		}

		/// <summary>
		/// Sets the unique keys the upsert methods depend on and indexes ClubId on both queue
		/// tables for the club filter.
		/// </summary>
		protected override void OnModelCreating(ModelBuilder modelBuilder)
		{
			base.OnModelCreating(modelBuilder);

			// At most one movement row per club, session and section letters; StoreMovementData
			// and DeleteMovementValidationData look rows up by this same key.
			modelBuilder.Entity<MovementData>()
				.HasIndex(data => new {data.ClubId, data.SessionGuid, data.SectionLetters})
				.IsUnique();
		
			// At most one player row per club, organization and player number, the key
			// AddOrUpdatePlayerData uses to find an existing row.
			modelBuilder.Entity<PlayerData>()
				.HasIndex(data => new { data.ClubId, data.OrganizationId, data.PlayerNumber })
				.IsUnique();

			modelBuilder.Entity<PlayerData>().Property(data => data.OrganizationId).IsRequired();
			modelBuilder.Entity<PlayerData>().Property(data => data.PlayerNumber).IsRequired();
			modelBuilder.Entity<PlayerData>().Property(data => data.FirstName).IsRequired();
			modelBuilder.Entity<PlayerData>().Property(data => data.LastName).IsRequired();
			modelBuilder.Entity<PlayerData>().Property(data => data.CountryCode).IsRequired();

			modelBuilder.Entity<ForBCS>().HasIndex(data => data.ClubId);
			modelBuilder.Entity<FromBCS>().HasIndex(data => data.ClubId);
		}

		private static readonly ILoggingService DebugLogger = LoggingProvider.GetLogger("DebugLogger");
		private static readonly ILoggingService ErrorLogger = LoggingProvider.GetLogger("ErrorLogger");
		/// <summary>
		/// Writes each error to both the debug and the error logger.
		/// </summary>
		private static readonly ILoggingService CompositeErrorLogger = new CompositeLogger(DebugLogger, ErrorLogger);
			
		public DbSet<FromBCS> FromBCS { get; set; }
		public DbSet<ForBCS> ForBCS { get; set; }

		public DbSet<MovementData> MovementData { get; set; }
		public DbSet<PlayerData> PlayerData { get; set; }

		/// <summary>
		/// Deletes this club's rows from all four tables, or every row when no club is set, in one
		/// save. Returns false and logs instead of throwing when the save still fails after the
		/// retries.
		/// </summary>
		public async Task<bool> ClearData()
		{
			try
			{
				PlayerData.RemoveRange(PlayerData.Where(ClubIdFilterForPlayerValidationData));
				MovementData.RemoveRange(MovementData.Where(ClubIdFilterForMovementValidationData));
				FromBCS.RemoveRange(FromBCS.Where(ClubIdFilterFromBcs));
				ForBCS.RemoveRange(ForBCS.Where(ClubIdFilterForBcs));

				await SaveChangesAsync();

				return true;
			}
			catch (Exception e)
			{
				CompositeErrorLogger.Error(e);

				return false;
			}
		}

		/// <summary>
		/// Returns this club's players whose OrganizationId equals the given value, keyed by player
		/// number.
		/// </summary>
		public async Task<Dictionary<string, PlayerData>> GetPlayerNumbers(string sessionGuid)
		{
			var res = await PlayerData
				.Where(ClubIdFilterForPlayerValidationData)
				.Where(data => data.OrganizationId == sessionGuid).ToListAsync();

			if (!res.Any())
				return new Dictionary<string, PlayerData>();

			try
			{
				// ToDictionary throws if two rows share a player number; the catch below then logs
				// the error and returns an empty dictionary instead of a partial one.
				return res.ToDictionary(e => e.PlayerNumber);
			}
			catch (Exception duplicateKeyError)
			{
				CompositeErrorLogger.Error(duplicateKeyError);

				return new Dictionary<string, PlayerData>();
			}
		}

		public async Task<List<PlayerData>> GetPlayer(string sessionGuid, string playerNumber)
		{
			return await PlayerData
				.Where(ClubIdFilterForPlayerValidationData)
				.Where(data => data.OrganizationId == sessionGuid && data.PlayerNumber == playerNumber)
				.ToListAsync();
		}

		/// <summary>
		/// Looks up the single section of a session; returns null when this club has no such row.
		/// </summary>
		public async Task<MovementData> GetMovementValidationData(string sessionGuid, string sectionLetters)
		{
			return await MovementData
				.Where(ClubIdFilterForMovementValidationData)
				.FirstOrDefaultAsync(data => data.SessionGuid == sessionGuid && data.SectionLetters == sectionLetters);
		}

		public async Task<List<MovementData>> GetMovementValidationData(string sessionGuid)
		{
			return await MovementData
				.Where(ClubIdFilterForMovementValidationData)
				.Where(data => data.SessionGuid == sessionGuid)
				.ToListAsync();
		}

		/// <summary>
		/// The two lists are made distinct separately, so their positions do not pair a section
		/// with its scoring group.
		/// </summary>
		public async Task<(List<string> SectionLetters, List<int> ScoringGroupNumbers)>
			GetSectionLettersAndScoringGroupNumbersForEvent(string eventGuid)
		{
			var list = await MovementData
				.Where(ClubIdFilterForMovementValidationData)
				.Where(data => data.EventGuid == eventGuid)
				.Select(data => new {data.SectionLetters, data.ScoringGroupId}).ToListAsync();

			return (list.Select(m => m.SectionLetters).Distinct().ToList(), list.Select(m => m.ScoringGroupId).Distinct().ToList());
		}

		/// <summary>
		/// Returns one tuple per event guid, holding the distinct session guids recorded under that
		/// event.
		/// </summary>
		public async Task<List<(string, List<string>)>> GetAllSessionGuidsFromMovementValidationData()
		{
			var res = await MovementData
				.Where(ClubIdFilterForMovementValidationData)
				.Select(md => new {md.EventGuid, md.SessionGuid})
				.GroupBy(el => el.EventGuid)
				.ToListAsync();

			// Grouping is finished in memory after ToListAsync; each group's session guids are
			// deduplicated here.
			return res.Select(g => (g.Key, g.Select(e => e.SessionGuid).Distinct().ToList())).ToList();
		}

		public async Task<List<(string SessionGuid, string SectionLetters)>> GetSectionIdsForScoringGroup(
			string sessionGuid, int scoringGroupNumber)
		{
			var list = await MovementData
				.Where(ClubIdFilterForMovementValidationData)
				.Where(data => data.SessionGuid == sessionGuid && data.ScoringGroupId == scoringGroupNumber)
				.Select(data => new { data.SessionGuid, data.SectionLetters }).ToListAsync();

			return list.Select(t => (t.SessionGuid, t.SectionLetters)).ToList();
		}

		/// <summary>
		/// Upserts by session guid and section letters within the club scope. Existing rows get the
		/// new Data and are reset to unprocessed so they are picked up again; new rows are added as
		/// given.
		/// </summary>
		public async Task<bool> StoreMovementData(IEnumerable<MovementData> entities)
		{
			try
			{
				foreach (var entity in entities)
				{
					// This query reads the database, so an entity added earlier in the same loop
					// is not found. Two inputs with the same key are therefore both added, the
					// unique index rejects the save, and the method returns false.
					var movementData = await MovementData
						.Where(ClubIdFilterForMovementValidationData)
						.FirstOrDefaultAsync(md => md.SessionGuid == entity.SessionGuid && md.SectionLetters == entity.SectionLetters);

					if (movementData == null)
					{
						MovementData.Add(entity);
					}
					else
					{
						movementData.TimeUpdated = DateTime.Now;
						movementData.Data = entity.Data;
						movementData.Processed = false;
					}
				}


				// One save for the whole batch; when it fails after its retries, none of the
				// upserts are stored.
				await SaveChangesAsync();

				return true;
			}
			catch (Exception e)
			{
				CompositeErrorLogger.Error(e);

				return false;
			}
		}

		/// <summary>
		/// With no section letters, every row of the session is removed and the result is true even
		/// if none existed.
		/// </summary>
		public async Task<bool> DeleteMovementValidationData(string sessionGuid, string sectionLetters = null)
		{
			try
			{
				if (sectionLetters.IsNullOrEmpty())
				{
					MovementData.RemoveRange(
						MovementData
							.Where(ClubIdFilterForMovementValidationData)
							.Where(data => data.SessionGuid == sessionGuid));

					await SaveChangesAsync();

					return true;
				}

				var movementData = await MovementData
					.Where(ClubIdFilterForMovementValidationData)
					.FirstOrDefaultAsync(md => md.SessionGuid == sessionGuid && md.SectionLetters == sectionLetters);

				// A missing section counts as already deleted.
				if (movementData == null)
					return true;

				MovementData.Remove(movementData);

				// True only when the save reports exactly one affected row.
				return await SaveChangesAsync() == 1;
			}
			catch (Exception e)
			{
				CompositeErrorLogger.Error(e);

				return false;
			}
		}

		/// <summary>
		/// Replaces all of this club's player rows with the given SessionGuid by the new set. Both
		/// saves run inside one transaction, so a failure in either step rolls the delete back too.
		/// </summary>
		public async Task<bool> AddOrReplacePlayerData(
			string sessionGuidForReplacement, IEnumerable<PlayerData> entitiesToAdd)
		{
			using var transaction = await Database.BeginTransactionAsync();

			try
			{
				// Matches on SessionGuid, while the lookups above match players on OrganizationId.
				PlayerData.RemoveRange(
					PlayerData
						.Where(ClubIdFilterForPlayerValidationData)
						.Where(data => data.SessionGuid == sessionGuidForReplacement));

				await SaveChangesAsync();

				PlayerData.AddRange(entitiesToAdd);

				await SaveChangesAsync();

				await transaction.CommitAsync();

				return true;
			}
			catch (Exception ex)
			{
				await transaction.RollbackAsync();

				CompositeErrorLogger.Error(ex);

				return false;
			}
		}

		/// <summary>
		/// Upserts players for one session. The guard rejects the whole batch, without writing
		/// anything, if any entity carries a different SessionGuid.
		/// </summary>
		public async Task<bool> AddOrUpdatePlayerData(string sessionGuid, IEnumerable<PlayerData> entities)
		{
			if (entities.Any(entity => entity.SessionGuid != sessionGuid))
			{
				CompositeErrorLogger.Error($"Invalid {nameof(PlayerData)}s: they must all have sessionGuid '{sessionGuid}'");

				return false;
			}

			try
			{
				foreach (var entity in entities)
				{
					// Matches an existing row on OrganizationId and player number; as in
					// StoreMovementData, entities added earlier in this loop are not seen by this
					// query.
					var playerData = await PlayerData
						.Where(ClubIdFilterForPlayerValidationData)
						.FirstOrDefaultAsync(md => md.OrganizationId == entity.OrganizationId && md.PlayerNumber == entity.PlayerNumber);

					if (playerData == null)
					{
						PlayerData.Add(entity);
					}
					else
					{
						playerData.TimeUpdated = DateTime.Now;
						playerData.FirstName = entity.FirstName;
						playerData.LastName = entity.LastName;
						playerData.CountryCode = entity.CountryCode;
						// Resetting Processed marks the changed player for reprocessing.
						playerData.Processed = false;
					}
				}


				await SaveChangesAsync();

				return true;
			}
			catch (Exception e)
			{
				CompositeErrorLogger.Error(e.CreateFullErrorMessage());

				return false;
			}
		}

		/// <summary>
		/// Moves each listed section to its new scoring group. Sections without a movement row are
		/// logged as warnings and skipped, and all changes are written in one save at the end.
		/// </summary>
		public async Task UpdateScoringGroupIdsForSections(List<(string SessionGuid, string SectionLetters, int ScoringGroupId)> sectionIdsInUpdatedScoringGroups)
		{
			foreach (var sectionId in sectionIdsInUpdatedScoringGroups)
			{
				var movementData = await GetMovementValidationData(sectionId.SessionGuid, sectionId.SectionLetters);

				if (movementData == null)
				{
					CompositeErrorLogger.Warn($"No movement record could be found for section '{sectionId.SectionLetters}' ({sectionId.SessionGuid})");

					continue;
				}

				movementData.ScoringGroupId = sectionId.ScoringGroupId;
			}

			// Unlike most writers here, this save is not wrapped in a catch, so a failure reaches
			// the caller.
			await SaveChangesAsync();
		}

		/// <summary>
		/// Marks FromBCS rows of one session and command as processed up to and including upToId.
		/// For example, upToId 7 marks rows 3, 5 and 7 but leaves row 9 open.
		/// </summary>
		public async Task AcceptQueueData(string sessionGuid, DataConnectorCommunicator.DataConnectorCommandsFromBCS command,
			int upToId)
		{
			var entries = await FromBCS.Where(ClubIdFilterFromBcs).Where(d =>
					d.SessionGuid == sessionGuid && d.Command == command && d.Id <= upToId)
				.ToListAsync();

			foreach (var e in entries)
			{
				e.Processed = true;
				e.TimeProcessed = DateTime.Now;
			}

			await SaveChangesAsync();
		}

		/// <summary>
		/// Each property calls ClubIdFilter again, so the filter reflects ClubId as it is set when
		/// the query is built.
		/// </summary>
		private Expression<Func<ForBCS, bool>> ClubIdFilterForBcs => ClubIdFilter<ForBCS>();
		private Expression<Func<FromBCS, bool>> ClubIdFilterFromBcs => ClubIdFilter<FromBCS>();
		private Expression<Func<PlayerData, bool>> ClubIdFilterForPlayerValidationData => ClubIdFilter<PlayerData>();
		private Expression<Func<MovementData, bool>> ClubIdFilterForMovementValidationData => ClubIdFilter<MovementData>();

		/// <summary>
		/// When no club is set, the first operand is true for every row; otherwise only rows whose
		/// ClubId equals this context's ClubId pass.
		/// </summary>
		private Expression<Func<TEntity, bool>> ClubIdFilter<TEntity>() where TEntity : EntityBase, IClubId =>
			data => !IncludeClubIdInQueries || data.ClubId == ClubId;
		
		/// <summary>
		/// Returns all open GotoHome requests of every session, oldest Id first.
		/// </summary>
		public async Task<List<ForBCS>> GetInitData()
		{
			return await ForBCS.Where(ClubIdFilterForBcs).Where(data => data.Command == DataConnectorCommunicator.DataConnectorCommandsToBCS.GotoHome && data.Processed == false)
				.OrderBy(data => data.Id)
				.ToListAsync();
		}

		/// <summary>
		/// Only requests stored without a session guid match; StoreRequest stores a null
		/// SessionGuid as an empty string, so those rows match here.
		/// </summary>
		public async Task<List<ForBCS>> GetContinueData()
		{
			return await ForBCS.Where(ClubIdFilterForBcs).Where(data => data.SessionGuid == string.Empty &&
					data.Command == DataConnectorCommunicator.DataConnectorCommandsToBCS.ContinueLateScoring &&
					data.Processed == false)
				.OrderBy(data => data.Id)
				.ToListAsync();
		}

		/// <summary>
		/// Ordered by creation time rather than Id, unlike the other queue readers.
		/// </summary>
		public async Task<List<ForBCS>> GetMovementUpdateData(string sessionGuid)
		{
			return await ForBCS.Where(ClubIdFilterForBcs).Where(data => data.SessionGuid == sessionGuid &&
					data.Command == DataConnectorCommunicator.DataConnectorCommandsToBCS.MovementData &&
					data.Processed == false)
				.OrderBy(data => data.TimeCreated)
				.ToListAsync();
		}

		/// <summary>
		/// Returns only the open SectionContext request with the highest Id, or null; older open
		/// requests are left untouched.
		/// </summary>
		public async Task<ForBCS> GetSectionUpdateData(string sessionGuid)
		{
			return await ForBCS.Where(ClubIdFilterForBcs).Where(data => data.SessionGuid == sessionGuid &&
					data.Command == DataConnectorCommunicator.DataConnectorCommandsToBCS.SectionContext &&
					data.Processed == false)
				.OrderBy(data => data.Id)
				.LastOrDefaultAsync();
		}

		/// <summary>
		/// The event guid is compared against the SessionGuid column, so SetScoringSession requests
		/// are stored with the event guid in that field.
		/// </summary>
		public async Task<ForBCS> GetNewSessionData(string eventGuid)
		{
			return await ForBCS.Where(ClubIdFilterForBcs).Where(data => data.SessionGuid == eventGuid &&
					data.Command == DataConnectorCommunicator.DataConnectorCommandsToBCS.SetScoringSession &&
					data.Processed == false)
				.OrderBy(data => data.Id)
				.LastOrDefaultAsync();
		}

		/// <summary>
		/// Marks every open ManagementRequest in the club scope as processed, regardless of
		/// session.
		/// </summary>
		public async Task ResetManagementRequests()
		{
			var entries = await ForBCS.Where(ClubIdFilterForBcs).Where(e =>
					e.Command == DataConnectorCommunicator.DataConnectorCommandsToBCS.ManagementRequest &&
					e.Processed == false)
				.ToListAsync();

			foreach (var e in entries)
			{
				e.Processed = true;
				e.TimeProcessed = DateTime.Now;
			}

			await SaveChangesAsync();
		}

		/// <summary>
		/// The FromBcs readers below return only unprocessed rows unless all is true, in which case
		/// processed rows of that command and session are included as well.
		/// </summary>
		public async Task<List<FromBCS>> GetNewResultsFromBcs(string sessionGuid, bool all)
		{
			return await GetNewDataFromBcs(sessionGuid, DataConnectorCommunicator.DataConnectorCommandsFromBCS.PutResults,
				all);
		}

		public async Task<List<FromBCS>> GetNewTdCallsFromBcs(string sessionGuid, bool all)
		{
			return await GetNewDataFromBcs(sessionGuid, DataConnectorCommunicator.DataConnectorCommandsFromBCS.PutTdCalls,
				all);
		}

		public async Task<List<FromBCS>> GetNewPlayerDataFromBcs(string sessionGuid, bool all)
		{
			return await GetNewDataFromBcs(sessionGuid,
				DataConnectorCommunicator.DataConnectorCommandsFromBCS.PutPlayerData, all);
		}

		public async Task<List<FromBCS>> GetNewParticipationsFromBcs(string sessionGuid, bool all)
		{
			return await GetNewDataFromBcs(sessionGuid,
				DataConnectorCommunicator.DataConnectorCommandsFromBCS.PutParticipations, all);
		}

		public async Task<List<FromBCS>> GetNewHandrecordsFromBcs(string sessionGuid, bool all)
		{
			return await GetNewDataFromBcs(sessionGuid,
				DataConnectorCommunicator.DataConnectorCommandsFromBCS.PutHandrecords, all);
		}

		/// <summary>
		/// The ScoringProgram readers query the ForBCS table; their command values are cast to the
		/// ForBCS command type in GetNewDataFromScoringProgram.
		/// </summary>
		public async Task<List<ForBCS>> GetNewResultsFromScoringProgram(string sessionGuid, bool all)
		{
			return await GetNewDataFromScoringProgram(sessionGuid,
				ScoringProgramDataConnectorCommands.PutResults, all);
		}

		public async Task<List<ForBCS>> GetNewTdCallsFromScoringProgram(string sessionGuid, bool all)
		{
			return await GetNewDataFromScoringProgram(sessionGuid,
				ScoringProgramDataConnectorCommands.PutTdCalls, all);
		}

		public async Task<List<ForBCS>> GetNewPlayerDataFromScoringProgram(string sessionGuid, bool all)
		{
			return await GetNewDataFromScoringProgram(sessionGuid,
				ScoringProgramDataConnectorCommands.PutPlayerData, all);
		}

		public async Task<List<ForBCS>> GetNewParticipationsFromScoringProgram(string sessionGuid, bool all)
		{
			return await GetNewDataFromScoringProgram(sessionGuid,
				ScoringProgramDataConnectorCommands.PutParticipations, all);
		}

		public async Task<List<ForBCS>> GetNewHandrecordsFromScoringProgram(string sessionGuid, bool all)
		{
			return await GetNewDataFromScoringProgram(sessionGuid,
				ScoringProgramDataConnectorCommands.PutHandrecords, all);
		}

		public async Task<ForBCS> GetNewQuavovio2SettingsFromScoringProgram(string sessionGuid)
		{
			return await GetLastDataFromScoringProgram(sessionGuid,
				ScoringProgramDataConnectorCommands.PutQuavoVio2Settings);
		}

		/// <summary>
		/// Passing null takes the branch of GetLastDataFromScoringProgram that ignores the session
		/// and marks the returned request processed.
		/// </summary>
		public async Task<ForBCS> GetNewManagementRequestFromScoringProgram()
		{
			return await GetLastDataFromScoringProgram(null,
				ScoringProgramDataConnectorCommands.PutManagementRequest);
		}

		public async Task<ForBCS> GetNewQuavovio3SettingsFromScoringProgram(string sessionGuid)
		{
			return await GetLastDataFromScoringProgram(sessionGuid,
				ScoringProgramDataConnectorCommands.PutQuavoVio3Settings);
		}

		/// <summary>
		/// Removes both queues' rows for every listed session and writes them in one save; an empty
		/// list still calls save, which then has nothing to write.
		/// </summary>
		public async Task ClearEventqueueData(IEnumerable<string> sessionGuids)
		{
			foreach (var guid in sessionGuids)
			{
				ForBCS.RemoveRange(ForBCS.Where(ClubIdFilterForBcs).Where(e => e.SessionGuid == guid));
				FromBCS.RemoveRange(FromBCS.Where(ClubIdFilterFromBcs).Where(e => e.SessionGuid == guid));
			}

			await SaveChangesAsync();
		}

		/// <summary>
		/// Returns the most recently created SetStatus row, processed or not, without marking it.
		/// </summary>
		public async Task<FromBCS> GetSingleStatusInfo()
		{
			return await FromBCS
				.Where(ClubIdFilterFromBcs)
				.Where(data => data.Command == DataConnectorCommunicator.DataConnectorCommandsFromBCS.SetStatus)
				.OrderByDescending(data => data.TimeCreated)
				.FirstOrDefaultAsync();
		}

		/// <summary>
		/// Returns all SetAllSessions rows, newest first.
		/// </summary>
		public async Task<List<FromBCS>> GetAllStatusInfo()
		{
			return await FromBCS
				.Where(ClubIdFilterFromBcs)
				.Where(data => data.Command == DataConnectorCommunicator.DataConnectorCommandsFromBCS.SetAllSessions)
				.OrderByDescending(data => data.TimeCreated)
				.ToListAsync();
		}
		
		/// <summary>
		/// Writes a record to one of the queues between the PC-side application (i.e. Bridge Scorer Client or Scoring Program)
		/// and the Linux-side application (i.e. Quavovio Control Software). This function 
		/// can only be used to send messages from the PC-side application (Bridge Scorer or Scoring Program).
		/// </summary>
		/// <param name="entity">An instance of the EntityBase class (or a derived class) that contains the data to be sent</param>
		/// <typeparam name="TEntity">This should always be the correct derived class of the EntityBase class.
		/// This generic function parameter is necessary to make the (automatic) cast work in Entity Framework (it needs exactly the type of 
		/// the DbSet on which the Add method is invoked).</typeparam>
		/// <returns>True if the record could be successfully registered in the database. False otherwise.</returns>
		public async Task<bool> StoreRequest<TEntity>(TEntity entity) where TEntity : EntityBase, IClubId
		{
			// Within a club scope, an entity belonging to another club is refused with false and
			// nothing is written. Without a scope, the entity's ClubId is overwritten with an
			// empty string.
			try
			{
				if (IncludeClubIdInQueries)
				{
					if (entity.ClubId != ClubId)
						return false;
				}
				else
					entity.ClubId = string.Empty;
					
				// A null SessionGuid is stored as an empty string so that readers comparing
				// against string.Empty, such as GetContinueData, match the row.
				if (entity.SessionGuid == null)
					entity.SessionGuid = string.Empty;
				
				// Set<TEntity> picks the DbSet for the exact entity type, which is why the generic
				// parameter has to be the concrete class.
				Set<TEntity>().Add(entity);

				await SaveChangesAsync();

				return true;
			}
			catch (Exception e)
			{
				CompositeErrorLogger.Error(e);

				return false;
			}
		}

		/// <summary>
		/// Same selection and marking as AcceptQueueData: rows of the session and command with Id
		/// up to and including upToId are marked processed.
		/// </summary>
		public async Task AcceptQueueDataFromBcs(string sessionGuid,
			DataConnectorCommunicator.DataConnectorCommandsFromBCS command,
			int upToId)
		{
			var entries = await FromBCS.Where(ClubIdFilterFromBcs).Where(d =>
					d.SessionGuid == sessionGuid && d.Command == command && d.Id <= upToId)
				.ToListAsync();

			foreach (var e in entries)
			{
				e.Processed = true;
				e.TimeProcessed = DateTime.Now;
			}

			await SaveChangesAsync();
		}

		/// <summary>
		/// Marks processed the ForBCS rows of one session and command with Id up to and including
		/// upToId.
		/// </summary>
		public async Task AcceptQueueDataFromScoringProgram(string sessionGuid,
			ScoringProgramDataConnectorCommands command,
			int upToId)
		{
			// The scoring program command is cast to the ForBCS command enum, which relies on both
			// enums using the same numeric values.
			var entries = await ForBCS.Where(ClubIdFilterForBcs).Where(d =>
					d.SessionGuid == sessionGuid && d.Command == (DataConnectorCommunicator.DataConnectorCommandsToBCS)command && d.Id <= upToId)
				.ToListAsync();

			foreach (var e in entries)
			{
				e.Processed = true;
				e.TimeProcessed = DateTime.Now;
			}

			await SaveChangesAsync();
		}

		/// <summary>
		/// Deletes every SetStatus row in the club scope, whatever its session or processed state.
		/// </summary>
		public async Task RemoveStatusItems()
		{
			FromBCS.RemoveRange(FromBCS.Where(ClubIdFilterFromBcs).Where(e => e.Command == DataConnectorCommunicator.DataConnectorCommandsFromBCS.SetStatus));

			await SaveChangesAsync();
		}


		public async Task RemoveAllSetSessionRecords()
		{
			FromBCS.RemoveRange(FromBCS.Where(ClubIdFilterFromBcs).Where(e => e.Command == DataConnectorCommunicator.DataConnectorCommandsFromBCS.SetAllSessions));

			await SaveChangesAsync();
		}

		/// <summary>
		/// The event guid list is turned into an IN condition on EventGuid; an empty list matches
		/// nothing.
		/// </summary>
		public async Task RemoveMovementDataForDeletedSessions(IEnumerable<string> deletedEventGuids)
		{
			MovementData.RemoveRange(MovementData.Where(ClubIdFilterForMovementValidationData).Where(e => deletedEventGuids.Contains(e.EventGuid)));

			await SaveChangesAsync();
		}

		public async Task RemovePlayerDataForDeletedSessions(IEnumerable<string> deletedEventGuids)
		{
			// Player rows are matched on OrganizationId against the given event guids.
			PlayerData.RemoveRange(PlayerData.Where(ClubIdFilterForPlayerValidationData).Where(e => deletedEventGuids.Contains(e.OrganizationId)));

			await SaveChangesAsync();
		}

		/// <summary>
		/// With all false, only unprocessed rows pass; the session has to match exactly, so an
		/// empty guid selects only rows stored without a session.
		/// </summary>
		private async Task<List<FromBCS>> GetNewDataFromBcs(string sessionGuid,
			DataConnectorCommunicator.DataConnectorCommandsFromBCS command, bool all)
		{
			return await FromBCS
				.Where(ClubIdFilterFromBcs)
				.Where(e => (all || e.Processed == false) && e.Command == command && e.SessionGuid == sessionGuid)
				.ToListAsync();
		}

		private async Task<List<ForBCS>> GetNewDataFromScoringProgram(string sessionGuid,
			ScoringProgramDataConnectorCommands command, bool all)
		{
			// Same filter as GetNewDataFromBcs, applied to the ForBCS table after casting the
			// command.
			return await ForBCS.Where(ClubIdFilterForBcs).Where(e =>
					(all || e.Processed == false) && e.Command == (DataConnectorCommunicator.DataConnectorCommandsToBCS)command &&
					e.SessionGuid == sessionGuid)
				.ToListAsync();
		}

		/// <summary>
		/// Returns the last request that has been registered in the queue for sending requests to the scoring program.
		/// If the sessionGuid passed to this function is empty, the returned request is marked processed in the database;
		/// otherwise only the requests that match the given session guid are considered and nothing is marked.
		/// </summary>
		/// <param name="sessionGuid">If the sessionGuid is not empty, only requests that correspond to the specified session guid are considered</param>
		/// <param name="command">The command for which to look in the queue</param>
		/// <returns>Null if there is no open request for the specified command in the queue for sending data to the scoring program, the last element of the queue otherwise</returns>
		private async Task<ForBCS> GetLastDataFromScoringProgram(string sessionGuid,
			ScoringProgramDataConnectorCommands command)
		{
			ForBCS forBcs;

			// With a null or empty guid, the newest open request of any session is taken and
			// marked processed, so the next call returns the next newest open one or null.
			if (sessionGuid.IsNullOrEmpty())
			{
				forBcs = await ForBCS
					.Where(ClubIdFilterForBcs)
					.Where(e => e.Processed == false && e.Command == (DataConnectorCommunicator.DataConnectorCommandsToBCS)command)
					.OrderBy(e => e.TimeCreated)
					.LastOrDefaultAsync();

				if (forBcs != null)
				{
					forBcs.Processed = true;
					forBcs.TimeProcessed = DateTime.Now;

					// Saved at once so the marking is stored before the request is returned.
					await SaveChangesAsync();
				}
			}
			else
				forBcs = await ForBCS
					.Where(ClubIdFilterForBcs)
					.Where(e => e.Processed == false && e.Command == (DataConnectorCommunicator.DataConnectorCommandsToBCS)command &&
								e.SessionGuid == sessionGuid)
					.OrderBy(e => e.TimeCreated)
					.LastOrDefaultAsync();

			return forBcs;
		}
	}
}
