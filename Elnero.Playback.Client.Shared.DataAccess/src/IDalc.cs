/*
 * Describes a disposable data-access component that starts, commits and rolls back transactions.
 * It builds input parameters and commands, runs statements and queries, and applies one command
 * over a sequence of items.
 */
using System;
using System.Data;
using System.Collections.Generic;

namespace Elnero.Playback.Client.Shared.DataAccess {
    public interface IDalc : IDisposable {
        IDbTransaction StartTransaction();
        IDbTransaction StartTransaction(IsolationLevel iso);

        void RollbackTransaction(IDbTransaction txn);
        void CommitTransaction(IDbTransaction txn);

        IDbDataParameter CreateInParameter(string name, DbType type);
        IDbDataParameter CreateInParameter(string name, DbType type, object value);
        IDbCommand CreateCommand(string commandText, CommandType commandType, IDbTransaction transaction, List<IDbDataParameter> parameters);
        
        int Execute(string commandText);
        int Execute(string commandText, IEnumerable<IDbDataParameter> parameters);
        int Execute(IDbTransaction txn, string commandText);
        int Execute(List<string> commands);
        int Execute(IDbTransaction txn, List<string> commands);

        T Query<T>(string commandText);
        T Query<T>(string commandText, IEnumerable<IDbDataParameter> parameters);
        /// <summary>
        /// The projection overloads map each IDataRecord to a T and return a sequence, where the
        /// other overloads return a single T.
        /// </summary>
        IEnumerable<T> Query<T>(string commandText, Func<IDataRecord, T> projection);
        IEnumerable<T> Query<T>(string commandText, IEnumerable<IDbDataParameter> parameters, Func<IDataRecord, T> projection);

        /// <summary>
        /// For each item, generateParameters builds a parameter list and receives this IDalc so it
        /// can create parameters. fillParameters writes an item's values into an existing parameter
        /// list. The order in which the two are called is left to implementations.
        /// </summary>
        void Update<T>(string commandText, IEnumerable<T> objects, 
                       Func<T, IDalc, IEnumerable<IDbDataParameter>> generateParameters, 
                       Action<T, IList<IDbDataParameter>> fillParameters);

        void Update<T>(IDbTransaction txn, string commandText, IEnumerable<T> objects, 
                       Func<T, IDalc, IEnumerable<IDbDataParameter>> generateParameters, 
                       Action<T, IList<IDbDataParameter>> fillParameters);
    }
}
