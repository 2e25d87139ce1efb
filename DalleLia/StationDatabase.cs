/*
 * Keeps stations and users in one SQLite file, Stations.db3, in the local application data folder.
 * The constructor blocks until both tables exist, so every later call finds them, and the other
 * methods return the library's tasks without awaiting them. Saving only inserts, and each delete
 * clears a whole table, so a caller that wants a single row must delete before saving.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using SQLite;

namespace DalleLia
{
    /// <summary>
    /// The local database: the last station found or chosen, and the user who last sent a message.
    /// </summary>
    public class StationDatabase
    {
        readonly SQLiteAsyncConnection database;

        public StationDatabase()
        {
            // The Create option makes the folder when it does not exist yet.
            string folder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create);
            database = new SQLiteAsyncConnection(Path.Combine(folder, "Stations.db3"));
            database.CreateTablesAsync<Station, User>().Wait();
        }

        public Task<List<Station>> GetItemsAsync()
        {
            return database.Table<Station>().ToListAsync();
        }

        public Task<int> SaveItemAsync(Station item)
        {
            return database.InsertAsync(item);
        }

        public Task<int> DeleteAllAsync()
        {
            return database.DeleteAllAsync<Station>();
        }

        public Task<List<User>> GetUserAsync()
        {
            return database.Table<User>().ToListAsync();
        }

        public Task<int> SaveUserAsync(User user)
        {
            return database.InsertAsync(user);
        }

        public Task<int> DeleteAllUserAsync()
        {
            return database.DeleteAllAsync<User>();
        }
    }
}
