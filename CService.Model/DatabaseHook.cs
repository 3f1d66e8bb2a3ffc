/*
 * Creates any missing tables of the shared SQLite database in one script run through Db.Execute:
 * schedule items, their runs, journal rows and ctask rows, plus an index on journal.dated. Because
 * the script uses 'if not exists', a table that already exists is left untouched, so a column
 * added to a definition here never reaches a database that already has that table.
 */
using CService.Model.DAL;
using CService.Model.Shared;

namespace CService.Model;

/// <summary>
/// run.scheduleid refers to schedule.id, but no foreign key is declared, so deleting a schedule row
/// leaves its runs in place. ix_journal_dated serves the date-range filter of journal reads.
/// </summary>
public static class DatabaseHook
{
    /// <summary>Creates the tables that are missing. Statuses are stored by name, flags as 'Y'/'N'.</summary>
    public static void RunHook() => Db.Execute(CServiceCommonInfo.DatabaseDataSource,
        """
        create table if not exists schedule (
            id integer primary key autoincrement,
            name text not null,
            issystem integer not null default 0,
            settings text not null);
        create table if not exists run (
            id integer primary key autoincrement,
            scheduleid integer not null,
            status text not null,
            comment text,
            startdate text not null,
            enddate text,
            programids text,
            isserviceyn text not null default 'N',
            UserSkippedCheckYN text not null default 'N');
        create table if not exists journal (
            id integer primary key autoincrement,
            dated text not null,
            programid text,
            program text,
            message text,
            status text not null,
            comment text,
            tag text);
        create index if not exists ix_journal_dated on journal (dated);
        create table if not exists ctask (
            id integer primary key autoincrement,
            task text not null,
            created text not null);
        """);
}
