/*
 * Stores chats and their messages in a local SQLite file and reads them back as Chat and Message
 * objects. Callers must await InitializeAsync once before any other public method, because that
 * call opens the shared connection, prepares the tables and sets the flag the others check. Every
 * public operation after that runs under one semaphore, so commands on the single connection never
 * overlap. Dates are stored as invariant text to the second, and lists are sorted in memory on
 * read.
 */
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using aichat.Models;

namespace aichat.Services;

/// <summary>
/// Holds one connection for the life of the instance and opens it only during initialization.
/// </summary>
public class DatabaseService : IDatabaseService
{
    private readonly SqliteConnection _connection;
    /// <summary>
    /// Written only inside InitializeAsync under the gate, and checked by every public method
    /// through EnsureInitialized.
    /// </summary>
    private bool _initialized;
    /// <summary>
    /// A count of one lets a single operation use the shared connection at a time; it is not
    /// reentrant, so gated code must not call another gated method.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>
    /// The constructor only builds the path and connection string, creating the aichat folder under
    /// local application data if needed; no file is opened here.
    /// </summary>
    public DatabaseService()
    {
        var appDir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var folder = "aichat";
        var dbPath = Path.Combine(appDir, folder);
        if (!Directory.Exists(dbPath))
        {
            Directory.CreateDirectory(dbPath);
        }
        var file = Path.Combine(dbPath, "aichat.db");
        _connection = new SqliteConnection($"Data Source={file}");
    }

    public async Task InitializeAsync()
    {
        // Fast path that skips the semaphore once setup has finished.
        if (_initialized)
        {
            return;
        }

        await _gate.WaitAsync();
        try
        {
            // Checked again after taking the gate, so a second caller that waited here does not
            // repeat the setup.
            if (_initialized)
            {
                return;
            }

            await _connection.OpenAsync();
            // Removes any ChatMessages table, with its rows, on each first initialization of an
            // instance.
            await ExecuteNonQueryAsync("DROP TABLE IF EXISTS \"ChatMessages\"");
            await ExecuteNonQueryAsync("CREATE TABLE IF NOT EXISTS \"Chats\" (\"Id\" INTEGER PRIMARY KEY AUTOINCREMENT, \"Name\" TEXT NOT NULL, \"dateCreate\" TEXT NOT NULL)");
            // Runs before the Messages CREATE: on a fresh database it returns early and the CREATE
            // supplies sender, while an existing table without sender gets the column added.
            await EnsureSenderColumnAsync();
            await ExecuteNonQueryAsync("CREATE TABLE IF NOT EXISTS \"Messages\" (\"Id\" INTEGER PRIMARY KEY AUTOINCREMENT, \"chatid\" INTEGER NOT NULL, \"message\" TEXT NOT NULL, \"sender\" TEXT NOT NULL DEFAULT 'user', \"dateCreate\" TEXT NOT NULL)");
            _initialized = true;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Uses the raw helpers rather than the gated methods because InitializeAsync already holds the
    /// gate.
    /// </summary>
    private async Task EnsureSenderColumnAsync()
    {
        // SQLite returns COUNT(*) as a 64-bit integer, so T must be long for the pattern match in
        // ExecuteScalarAsync to succeed rather than fall back to 0.
        var exists = await ExecuteScalarAsync<long>("SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = 'Messages'");
        if (exists <= 0)
        {
            return; // Table will be created without legacy column handling
        }

        var hasSender = false;
        await using var cmd = _connection.CreateCommand();
        cmd.CommandText = "PRAGMA table_info(\"Messages\")";
        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            var name = reader.GetString(1); // name column
            if (name == "sender")
            {
                hasSender = true;
                break;
            }
        }

        if (!hasSender)
        {
            // The NOT NULL column needs a default so that rows already in the table can take it;
            // existing messages become 'user'.
            await ExecuteNonQueryAsync("ALTER TABLE \"Messages\" ADD COLUMN \"sender\" TEXT NOT NULL DEFAULT 'user'");
        }
    }

    public async Task<List<Chat>> GetChatsAsync()
    {
        // Throws InvalidOperationException if InitializeAsync has not completed, before waiting on
        // the gate.
        EnsureInitialized();
        await _gate.WaitAsync();
        try
        {
            var chats = new List<Chat>();
            await using var cmd = _connection.CreateCommand();
            cmd.CommandText = "SELECT \"Id\", \"Name\", \"dateCreate\" FROM \"Chats\"";
            await using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                chats.Add(new Chat
                {
                    Id = reader.GetInt32(0),
                    Name = reader.GetString(1),
                    DateCreate = ParseDate(reader.GetString(2))
                });
            }
            // Orders by creation time, with Id breaking ties; because dates keep only whole
            // seconds, two chats saved in the same second with Ids 3 and 5 come back as 3 then 5.
            // Rows whose date fails to parse sort first as DateTime.MinValue.
            chats.Sort((a, b) =>
            {
                var cmp = a.DateCreate.CompareTo(b.DateCreate);
                return cmp != 0 ? cmp : a.Id.CompareTo(b.Id);
            });
            return chats;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<int> SaveChatAsync(Chat chat)
    {
        EnsureInitialized();
        await _gate.WaitAsync();
        try
        {
            await using var cmd = _connection.CreateCommand();
            // Both statements run in one command, so the scalar read is the rowid of the row just
            // inserted on this connection.
            cmd.CommandText = "INSERT INTO \"Chats\" (\"Name\", \"dateCreate\") VALUES (@name, @dateCreate); SELECT last_insert_rowid();";
            cmd.Parameters.AddWithValue("@name", chat.Name);
            cmd.Parameters.AddWithValue("@dateCreate", FormatDate(chat.DateCreate));
            var idObj = (long)(await cmd.ExecuteScalarAsync() ?? 0L);
            // Writes the new key back onto the caller's object; the 64-bit rowid is narrowed to
            // int.
            chat.Id = (int)idObj;
            return chat.Id;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<int> UpdateChatAsync(Chat chat)
    {
        EnsureInitialized();
        await _gate.WaitAsync();
        try
        {
            await using var cmd = _connection.CreateCommand();
            // Only Name is updated; the result is the affected row count, 0 when no chat has that
            // Id.
            cmd.CommandText = "UPDATE \"Chats\" SET \"Name\" = @name WHERE \"Id\" = @id";
            cmd.Parameters.AddWithValue("@name", chat.Name);
            cmd.Parameters.AddWithValue("@id", chat.Id);
            return await cmd.ExecuteNonQueryAsync();
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<int> DeleteChatAsync(int chatId)
    {
        EnsureInitialized();
        await _gate.WaitAsync();
        try
        {
            // Messages are deleted first; the method returns only the count of chat rows removed,
            // so deleted messages are not counted.
            await using (var cmdMessages = _connection.CreateCommand())
            {
                cmdMessages.CommandText = "DELETE FROM \"Messages\" WHERE \"chatid\" = @id";
                cmdMessages.Parameters.AddWithValue("@id", chatId);
                await cmdMessages.ExecuteNonQueryAsync();
            }

            await using (var cmdChat = _connection.CreateCommand())
            {
                cmdChat.CommandText = "DELETE FROM \"Chats\" WHERE \"Id\" = @id";
                cmdChat.Parameters.AddWithValue("@id", chatId);
                return await cmdChat.ExecuteNonQueryAsync();
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<List<Message>> GetMessagesAsync(int chatId)
    {
        EnsureInitialized();
        await _gate.WaitAsync();
        try
        {
            var messages = new List<Message>();
            await using var cmd = _connection.CreateCommand();
            cmd.CommandText = "SELECT \"Id\", \"chatid\", \"message\", \"sender\", \"dateCreate\" FROM \"Messages\" WHERE \"chatid\" = @id";
            cmd.Parameters.AddWithValue("@id", chatId);
            await using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                messages.Add(new Message
                {
                    Id = reader.GetInt32(0),
                    ChatId = reader.GetInt32(1),
                    Text = reader.GetString(2),
                    Sender = reader.GetString(3),
                    DateCreate = ParseDate(reader.GetString(4)),
                });
            }
            messages.Sort((a, b) =>
            {
                var cmp = a.DateCreate.CompareTo(b.DateCreate);
                return cmp != 0 ? cmp : a.Id.CompareTo(b.Id);
            });
            return messages;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<int> SaveMessageAsync(Message message)
    {
        EnsureInitialized();
        // Runs before the gate and replaces the caller's Text, so the object and the stored row
        // hold the same sanitized text.
        message.Text = TextSanitizer.TrimNonPrintable(message.Text);
        await _gate.WaitAsync();
        try
        {
            await using var cmd = _connection.CreateCommand();
            cmd.CommandText = "INSERT INTO \"Messages\" (\"chatid\", \"message\", \"sender\", \"dateCreate\") VALUES (@chatid, @message, @sender, @dateCreate); SELECT last_insert_rowid();";
            cmd.Parameters.AddWithValue("@chatid", message.ChatId);
            cmd.Parameters.AddWithValue("@message", message.Text);
            cmd.Parameters.AddWithValue("@sender", message.Sender);
            cmd.Parameters.AddWithValue("@dateCreate", FormatDate(message.DateCreate));
            var idObj = (long)(await cmd.ExecuteScalarAsync() ?? 0L);
            // Like SaveChatAsync, the rowid is narrowed to int and stored on the passed message.
            message.Id = (int)idObj;
            return message.Id;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<int> DeleteMessageAsync(int id)
    {
        EnsureInitialized();
        await _gate.WaitAsync();
        try
        {
            await using var cmd = _connection.CreateCommand();
            cmd.CommandText = "DELETE FROM \"Messages\" WHERE \"Id\" = @id";
            cmd.Parameters.AddWithValue("@id", id);
            return await cmd.ExecuteNonQueryAsync();
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<int> DeleteMessagesByChatIdAsync(int chatId)
    {
        EnsureInitialized();
        await _gate.WaitAsync();
        try
        {
            await using var cmd = _connection.CreateCommand();
            // Same statement DeleteChatAsync uses, but here the chat row is kept and the message
            // count is returned.
            cmd.CommandText = "DELETE FROM \"Messages\" WHERE \"chatid\" = @id";
            cmd.Parameters.AddWithValue("@id", chatId);
            return await cmd.ExecuteNonQueryAsync();
        }
        finally
        {
            _gate.Release();
        }
    }

    private void EnsureInitialized()
    {
        if (!_initialized)
        {
            throw new InvalidOperationException("Database not initialized");
        }
    }

    /// <summary>
    /// Takes no lock and checks no flag; it relies on the caller holding the gate.
    /// </summary>
    private async Task<int> ExecuteNonQueryAsync(string sql)
    {
        await using var cmd = _connection.CreateCommand();
        cmd.CommandText = sql;
        return await cmd.ExecuteNonQueryAsync();
    }

    private async Task<T?> ExecuteScalarAsync<T>(string sql)
    {
        await using var cmd = _connection.CreateCommand();
        cmd.CommandText = sql;
        var result = await cmd.ExecuteScalarAsync();
        // Any result that is not exactly T, including null, yields default, so a type mismatch
        // shows up as 0 instead of an exception.
        return result is T t ? t : default;
    }

    /// <summary>
    /// Drops fractional seconds and the DateTime kind, so a value read back through ParseDate can
    /// differ from the one saved.
    /// </summary>
    private static string FormatDate(DateTime dt) => dt.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

    private static DateTime ParseDate(string s)
    {
        // With DateTimeStyles.None the parsed value has an unspecified kind; text that does not
        // parse becomes DateTime.MinValue rather than throwing.
        return DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt)
            ? dt
            : DateTime.MinValue;
    }
}
