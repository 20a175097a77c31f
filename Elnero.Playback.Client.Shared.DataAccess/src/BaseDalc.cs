/*
 * Wraps one shared ADO.NET connection and offers helpers to begin, commit and roll back
 * transactions, build commands and parameters, run scalar and row queries, and run batched updates
 * and statements. Every public query and execute path calls OpenConnection first, builds a command
 * on the shared connection, and disposes the command when done. The parameterless Execute and
 * Update overloads open their own ReadCommitted transaction, delegate to the overload that takes
 * one, then commit or roll back. Scalar results pass through FromDbFormat, which turns stored
 * numbers into DateTime, TimeSpan, bool, enum or nullable values. Derived classes supply the
 * provider factory and the Exists check.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Threading;
using Elnero.Playback.Client.Shared.Extensions;
using Elnero.Playback.Client.Shared.Logging;
using Hyena;

namespace Elnero.Playback.Client.Shared.DataAccess
{
    /// <summary>
    /// Base class for all Data Access. Encapsulates methods generic to all ADO.NET
    /// providers. Database-specific functionality is either abstracted (Exists) or
    /// left to derived classes
    /// </summary>
    public abstract class BaseDalc : IDalc, IDisposable
    {
        private static readonly ILogger Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Derived classes must set this before any connection or parameter is created;
        /// OpenConnection and the base CreateParameter both read it.
        /// </summary>
        protected DbProviderFactory providerFactory;

        /// <summary>
        /// The single connection that every command and transaction uses. OpenConnection creates it
        /// lazily and CloseAndDisposeConnection sets it back to null.
        /// </summary>
        protected IDbConnection conn;

        /// <summary>
        /// When true, each command text is logged at debug level just before it runs.
        /// </summary>
        private readonly bool debug;
        private bool disposed;

        /// <summary>
        /// Guards creating, opening and closing conn, and the calls that begin transactions or
        /// create commands on it. Commands run outside this lock.
        /// </summary>
        protected readonly object connMutex = new object();

        protected BaseDalc(bool logAll)
        {
            debug = logAll;
        }

        #region Abstract Methods
        /// <summary>
        /// Derived classes report whether a database object of the given kind and name exists;
        /// TableExists passes "table".
        /// </summary>
        protected abstract bool Exists(string type, string name);
        #endregion

        #region Dispose Pattern
        /// <summary>
        /// Runs only if Dispose was never called. Dispose(false) skips closing the connection,
        /// because other managed objects may already be finalized at that point.
        /// </summary>
        ~BaseDalc()
        {
            Dispose(false);
        }
        #endregion

        #region Connection Helpers
        /// <summary>
        /// Tries to roll back a transaction. Catches the InvalidOperationException that
        /// is thrown when the transaction has already been committed or rolled back
        /// </summary>
        /// <param name="transaction">
        /// The <see cref="IDbTransaction"/>
        /// </param>
        protected void TryTransactionRollback(IDbTransaction transaction)
        {
            // Only InvalidOperationException is swallowed. Any other failure reaches the caller,
            // and RollbackTransaction logs it and rethrows it.
            try
            {
                transaction.Rollback();
            }
            catch (InvalidOperationException ex)
            {
                Logger.Warn("Failed to rollback transaction. The transaction has already been closed (most likely due to a rollback)", ex);
            }
        }

        /// <summary>
        /// Tries to commit a transaction. Catches the InvalidOperationException that
        /// is thrown when the transaction has already been committed or rolled back
        /// </summary>
        /// <param name="transaction">
        /// The <see cref="IDbTransaction"/>
        /// </param>
        protected void TryTransactionCommit(IDbTransaction transaction)
        {
            // Any exception other than InvalidOperationException propagates, which lets
            // CommitTransaction's catch block attempt a rollback.
            try
            {
                transaction.Commit();
            }
            catch (InvalidOperationException ex)
            {
                Logger.Warn("Failed to commit transaction. The transaction has already been closed (most likely due to a rollback)", ex);
            }
        }

        /// <summary>
        /// Creates the connection on first use, or again after CloseAndDisposeConnection has set it
        /// to null. It then opens the connection if it is not already open, so calling it before
        /// every operation costs little once the connection is open.
        /// </summary>
        protected virtual void OpenConnection()
        {
            lock (connMutex)
            {
                if (conn == null)
                {
                    conn = providerFactory.CreateConnection();
                }
                if (conn.State != ConnectionState.Open)
                {
                    conn.Open();
                }
            }
        }

        /// <summary>
        /// After closing and disposing, conn is set to null, so the next OpenConnection builds a
        /// fresh connection.
        /// </summary>
        protected virtual void CloseAndDisposeConnection()
        {
            lock (connMutex)
            {
                if (conn != null)
                {
                    if (conn.State == ConnectionState.Open)
                    {
                        conn.Close();
                    }
                    if (conn != null)
                    {
                        conn.Dispose();
                        conn = null;
                    }
                }
            }
        }
        #endregion

        #region Transaction Support
        /// <summary>
        /// Creates, opens and returns an IDbTransaction
        /// </summary>
        /// <param name="iso">
        /// The <see cref="IsolationLevel"/>
        /// </param>
        public IDbTransaction StartTransaction(IsolationLevel iso)
        {
            // Opening first guarantees that conn exists and is open when BeginTransaction runs.
            OpenConnection();

            Exception txnEx = null;
            // Up to 10 attempts are made, 2000 ms apart. A persistent failure therefore blocks the
            // caller for about 20 seconds before the last exception is rethrown.
            for (int i = 0; i < 10; i++)
            {
                try
                {
                    // Only BeginTransaction is held under the lock. The sleep after a failure
                    // happens outside it, so other threads can use the connection during the wait.
                    lock (connMutex)
                        return conn.BeginTransaction(iso);
                }
                catch (Exception e)
                {
                    txnEx = e;
                    Logger.Warn(string.Format("Error beginning the Transaction. This was attempt {0} of {1}. Retrying in {2} ms. Ex: {3}", i + 1, 10, 2000, e.Message));
                    Thread.Sleep(2000);
                }
            }
            if (txnEx != null)
            {
                throw txnEx;
            }
            return null;
        }

        /// <summary>
        /// Creates and starts an IDbTransaction using IsolationLevel.ReadCommitted
        /// </summary>
        public IDbTransaction StartTransaction()
        {
            return StartTransaction(IsolationLevel.ReadCommitted);
        }

        /// <summary>
        /// A null transaction is ignored. Otherwise the transaction is disposed once the rollback
        /// attempt returns.
        /// </summary>
        public void RollbackTransaction(IDbTransaction txn)
        {
            if (txn != null)
            {
                try
                {
                    TryTransactionRollback(txn);
                    txn.Dispose();
                }
                catch (Exception e)
                {
                    Logger.Warn("Failed to rollback transaction.", e);
                    throw;
                }
            }
        }

        /// <summary>
        /// A null transaction is ignored. If commit throws anything other than
        /// InvalidOperationException, a rollback is tried and the original exception is rethrown.
        /// The finally block disposes the transaction on every path.
        /// </summary>
        public void CommitTransaction(IDbTransaction txn)
        {
            if (txn == null)
            {
                return;
            }
            try
            {
                TryTransactionCommit(txn);
            }
            catch
            {
                TryTransactionRollback(txn);
                throw;
            }
            finally
            {
                txn.Dispose();
            }
        }
        #endregion

        #region Command Generation
        /// <summary>
        /// Requires conn to exist already; callers here run OpenConnection first, or rely on a
        /// derived constructor that created it. The command is bound to the shared connection.
        /// </summary>
        public IDbCommand CreateCommand()
        {
            IDbCommand command;
            lock (connMutex)
            {
                command = conn.CreateCommand();
            }
            return command;
        }

        public IDbCommand CreateCommand(string commandText, CommandType commandType)
        {
            IDbCommand command = CreateCommand();
            command.CommandText = commandText;
            command.CommandType = commandType;
            return command;
        }

        public IDbCommand CreateCommand(string commandText, CommandType commandType, IDbTransaction transaction)
        {
            IDbCommand command = CreateCommand(commandText, commandType);
            command.Transaction = transaction;
            return command;
        }

        /// <summary>
        /// The list must not be null. Parameters are added in list order, which matters for
        /// providers that bind by position.
        /// </summary>
        public IDbCommand CreateCommand(string commandText, CommandType commandType, List<IDbDataParameter> parameters)
        {
            IDbCommand command = CreateCommand(commandText, commandType);
            foreach (IDbDataParameter param in parameters)
            {
                command.Parameters.Add(param);
            }
            return command;
        }

        public IDbCommand CreateCommand(string commandText, CommandType commandType, IDbTransaction transaction, List<IDbDataParameter> parameters)
        {
            IDbCommand command = CreateCommand(commandText, commandType, transaction);
            foreach (IDbDataParameter param in parameters)
            {
                command.Parameters.Add(param);
            }
            return command;
        }
        #endregion

        #region Parameter Generation
        public IDbDataParameter CreateInParameter(string name, DbType type)
        {
            return CreateParameter(name, type, ParameterDirection.Input);
        }

        public IDbDataParameter CreateInParameter(string name, DbType type, object value)
        {
            return CreateParameter(name, type, value, ParameterDirection.Input);
        }

        protected IDbDataParameter CreateInParameter(string name, DbType type, int size, object value)
        {
            return CreateParameter(name, type, value, size, ParameterDirection.Input);
        }

        protected IDbDataParameter CreateOutParameter(string name, DbType type)
        {
            return CreateParameter(name, type, ParameterDirection.Output);
        }

        protected IDbDataParameter CreateOutParameter(string name, DbType type, int size)
        {
            return CreateParameter(name, type, size, ParameterDirection.Output);
        }

        protected IDbDataParameter CreateParameter(string name, DbType type, int size, ParameterDirection direction)
        {
            IDbDataParameter idbp_parameter = CreateParameter(name, type, direction);
            idbp_parameter.Size = size;
            return idbp_parameter;
        }

        protected IDbDataParameter CreateParameter(string name, DbType type, object value, int size, ParameterDirection direction)
        {
            IDbDataParameter idbp_parameter = CreateParameter(name, type, value, direction);
            idbp_parameter.Size = size;
            return idbp_parameter;
        }

        /// <summary>
        /// A null value is stored as DBNull.Value, so the provider sends SQL NULL instead of
        /// leaving the value unset.
        /// </summary>
        protected IDbDataParameter CreateParameter(string name, DbType type, object value, ParameterDirection direction)
        {
            IDbDataParameter idbp_parameter = CreateParameter(name, type, direction);
            idbp_parameter.Value = value ?? DBNull.Value;
            return idbp_parameter;
        }


        /// <summary>
        /// The base of all the parameter overloads: the others add a value or a size on top of it.
        /// It uses providerFactory, so the parameter type matches the provider.
        /// </summary>
        protected internal IDbDataParameter CreateParameter(string name, DbType type, ParameterDirection direction)
        {
            IDbDataParameter idbp_parameter = providerFactory.CreateParameter();
            idbp_parameter.ParameterName = name;
            idbp_parameter.DbType = type;
            idbp_parameter.Direction = direction;
            return idbp_parameter;
        }
        #endregion

        #region Query Methods
        public bool TableExists(string tableName)
        {
            return Exists("table", tableName);
        }

        /// <summary>
        /// ExecuteScalar returns the first column of the first row, or null when there are no rows.
        /// FromDbFormat maps that to T, so no rows with T=int gives 0.
        /// </summary>
        public T Query<T>(string commandText)
        {
            if (commandText == null)
            {
                throw new ArgumentNullException("commandText");
            }
            if (commandText.Length == 0)
            {
                throw new ArgumentException("commandText must not be empty");
            }
            OpenConnection();
            using (IDbCommand command = CreateCommand(commandText, CommandType.Text))
            {
                if (debug)
                {
                    Logger.DebugFormat("Executing query [{0}]", commandText);
                }
                return (T) FromDbFormat(typeof(T), command.ExecuteScalar());
            }
        }

        public T Query<T>(string commandText, IEnumerable<IDbDataParameter> parameters)
        {
            if (commandText == null)
            {
                throw new ArgumentNullException("commandText");
            }
            if (commandText.Length == 0)
            {
                throw new ArgumentException("commandText must not be empty");
            }
            OpenConnection();
            using (IDbCommand command = CreateCommand(commandText, CommandType.Text))
            {
                command.Parameters.AddRange(parameters);
                if (debug)
                {
                    Logger.DebugFormat("Executing query [{0}]", commandText);
                }
                return (T) FromDbFormat(typeof(T), command.ExecuteScalar());
            }
        }

        /// <summary>
        /// Passes an empty sequence, which the Any() check in the full overload skips.
        /// </summary>
        public IEnumerable<T> Query<T>(string commandText, Func<IDataRecord, T> projection)
        {
            return Query(commandText, Enumerable.Empty<IDbDataParameter>(), projection);
        }

        public IEnumerable<T> Query<T>(string commandText, IEnumerable<IDbDataParameter> parameters, Func<IDataRecord, T> projection)
        {
            if (commandText == null)
            {
                throw new ArgumentNullException("commandText");
            }
            if (commandText.Length == 0)
            {
                throw new ArgumentException("commandText must not be empty");
            }
            OpenConnection();
            using (IDbCommand command = CreateCommand(commandText, CommandType.Text))
            {
                if (parameters.Any())
                {
                    command.Parameters.AddRange(parameters);
                }
                if (debug)
                {
                    Logger.DebugFormat("Executing query [{0}]", commandText);
                }
                using (IDataReader reader = command.ExecuteReader())
                {
                    // ToList reads every row before the reader and command are disposed. The
                    // returned list therefore does not depend on the open reader.
                    return reader.Select(projection).ToList();
                }
            }
        }
        #endregion

        #region Update Methods
        /// <summary>
        /// Runs the batch in its own ReadCommitted transaction, committing on success and rolling
        /// back and rethrowing on any failure.
        /// </summary>
        public void Update<T>(string commandText, IEnumerable<T> objects, Func<T, IDalc, IEnumerable<IDbDataParameter>> createParameters, Action<T, IList<IDbDataParameter>> fillParameters)
        {
            IDbTransaction txn = StartTransaction();
            try
            {
                Update(txn, commandText, objects, createParameters, fillParameters);
                CommitTransaction(txn);
            }
            catch
            {
                RollbackTransaction(txn);
                throw;
            }
        }

        /// <summary>
        /// One command serves the whole batch. createParameters is called once, with the first
        /// object, to build the parameter set; then, for each object, fillParameters writes its
        /// values into those same parameters and the command runs. With 3 objects that is 1
        /// createParameters call, 3 fills and 3 executions. objects is enumerated several times
        /// (Any, First, foreach), so it must yield the same items each time. An empty sequence does
        /// nothing and does not open the connection.
        /// </summary>
        public void Update<T>(IDbTransaction txn, string commandText, IEnumerable<T> objects, Func<T, IDalc, IEnumerable<IDbDataParameter>> createParameters, Action<T, IList<IDbDataParameter>> fillParameters)
        {
            if (commandText == null)
            {
                throw new ArgumentNullException("commandText");
            }
            if (commandText.Length == 0)
            {
                throw new ArgumentException("commandText must not be empty");
            }
            if (objects == null )
            {
                throw new ArgumentNullException("objects");
            }
            if (objects.Any())
            {
                OpenConnection();
                using (IDbCommand command = CreateCommand(commandText, CommandType.Text, txn))
                {
                    command.Parameters.AddRange(createParameters(objects.First(), this));
                    foreach (T o in objects)
                    {
                        // A new list is built for each object, but it holds the same parameter
                        // instances the command owns, so setting their values changes what the
                        // next execution sends.
                        fillParameters(o, command.Parameters.Cast<IDbDataParameter>().ToList());
                        if (debug)
                        {
                            Logger.DebugFormat("Executing command [{0}]", commandText);
                        }
                        command.ExecuteNonQuery();
                    }
                }
            }
        }

        /// <summary>
        /// Wrapping the text in a list routes it through Execute(List), so it runs inside its own
        /// transaction.
        /// </summary>
        public int Execute(string commandText)
        {
            return Execute(new List<string> {commandText});
        }

        /// <summary>
        /// Unlike the single-text overload, this runs without a transaction and returns
        /// ExecuteNonQuery's affected-row count directly.
        /// </summary>
        public int Execute(string commandText, IEnumerable<IDbDataParameter> parameters)
        {
            if (commandText == null)
            {
                throw new ArgumentNullException("commandText");
            }
            if (commandText.Length == 0)
            {
                throw new ArgumentException("commandText must not be empty");
            }

            OpenConnection();
            using (IDbCommand command = CreateCommand(commandText, CommandType.Text))
            {
                command.Parameters.AddRange(parameters);
                if (debug)
                {
                    Logger.DebugFormat("Executing query [{0}]", commandText);
                }
                    return command.ExecuteNonQuery();
            }
        }

        public int Execute(IDbTransaction txn, string commandText)
        {
            return Execute(txn, new List<string> {commandText});
        }

        /// <summary>
        /// Runs all commands in one transaction, so a failure in any command rolls back the earlier
        /// ones too.
        /// </summary>
        public int Execute(List<string> commands)
        {
            IDbTransaction txn = StartTransaction();
            int rowsAffected;
            try
            {
                rowsAffected = Execute(txn, commands);
                CommitTransaction(txn);
            }
            catch
            {
                RollbackTransaction(txn);
                throw;
            }
            return rowsAffected;
        }

        /// <summary>
        /// rowsAffected is overwritten by each command, so the result is the count from the last
        /// non-empty command, not a sum. Commands affecting 3 and then 5 rows return 5. Null or
        /// empty entries are skipped, so a list holding only empty strings returns 0.
        /// </summary>
        public int Execute(IDbTransaction txn, List<string> commands)
        {
            if (commands == null)
            {
                throw new ArgumentNullException("commands");
            }
            if (commands.Count == 0)
            {
                throw new ArgumentException("commands must not be empty");
            }
            int rowsAffected = 0;
            OpenConnection();
            using (IDbCommand command = CreateCommand())
            {
                command.Transaction = txn;
                foreach (string commandText in commands)
                {
                    command.CommandText = string.Empty;
                    if (!String.IsNullOrEmpty(commandText))
                    {

                        if (debug)
                        {
                            Logger.DebugFormat("Executing command [{0}]", commandText);
                        }
                        command.CommandText = commandText;
                        rowsAffected = command.ExecuteNonQuery();
                    }
                }
            }
            return rowsAffected;
        }
        #endregion

        /// <summary>
        /// DBNull is first normalised to null, then the target type picks the conversion. The
        /// DateTime and TimeSpan checks come before the general null check, so those types get
        /// their own null results.
        /// </summary>
        private static object FromDbFormat(Type type, object value)
        {
            if (Convert.IsDBNull(value))
            {
                value = null;
            }
            // DateTime values are read as a 64-bit integer and converted through
            // DateTimeUtil.ToDateTime; null gives DateTime.MinValue.
            if (type == typeof(DateTime))
            {
                if (value == null)
                {
                    return DateTime.MinValue;
                }
                if (!(value is long))
                {
                    value = Convert.ToInt64(value);
                }
                return DateTimeUtil.ToDateTime((long)value);
            }
            // TimeSpan values are stored as milliseconds, so 1500 becomes 1.5 seconds. Null gives
            // TimeSpan.MinValue, not zero.
            if (type == typeof(TimeSpan))
            {
                if (value == null)
                {
                    return TimeSpan.MinValue;
                }
                if (!(value is long))
                {
                    value = Convert.ToInt64(value);
                }
                return TimeSpan.FromMilliseconds((long)value);
            }
            // For value types, null becomes the type's default: 0 for int, false for bool. For a
            // nullable type such as int?, Activator.CreateInstance yields null.
            if (value == null)
            {
                if (type.IsValueType)
                {
                    return Activator.CreateInstance(type);
                }
                return null;
            }
            // The value is unboxed as a long, so 1 gives true and any other number gives false.
            if (type == typeof(Boolean))
            {
                return ((long)value) == 1;
            }
            if (type == typeof(double?))
            {
                return Convert.ToDouble(value);
            }
            if (type.IsEnum)
            {
                return Enum.ToObject(type, value);
            }
            // Nullable targets convert to their underlying type: a long 5 with T=int? becomes an
            // int 5, which the caller's cast then wraps as int?.
            return Convert.ChangeType(value, Nullable.GetUnderlyingType(type) ?? type);
        }

        #region IDisposable Pattern

        /// <summary>
        /// Closes the connection
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        
        /// <summary>
        /// Only the first call has any effect. The connection is closed only when disposing is
        /// true, that is, when called from Dispose() and not from the finalizer.
        /// </summary>
        public void Dispose(bool disposing)
        {
            if (disposed)
            {
                return;
            }

            if (disposing)
            {
                CloseAndDisposeConnection();
            }
            
            disposed = true;
        }
        #endregion
    }
}
