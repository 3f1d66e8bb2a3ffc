using CService.Model.DAL;
using CService.Model.Enums;
using CService.Model.Shared;
using CService.Model.Shared.Schedule;

namespace CService.Model;

/// <summary>One execution of a schedule item, kept in the run table.</summary>
public class Run
{
    private DateTime? _endDate;

    public long Id { get; internal set; }
    public DateTime StartDate { get; set; }
    public bool IsService { get; set; }
    public ScheduleItem ScheduleItem { get; set; }
    public string[] ProgramIds { get; set; } = [];
    public RunStatusEnum Status { get; set; }
    public string Comment { get; set; }

    /// <summary>Inserts the row on the first call and updates it after.</summary>
    public void Write()
    {
        using var connection = Db.Open(CServiceCommonInfo.DatabaseDataSource);
        var command = connection.Command(Id == 0
                ? "insert into run (scheduleid, status, comment, startdate, enddate, programids, isserviceyn)" +
                  " values ($scheduleid, $status, $comment, $startdate, $enddate, $programids, $isserviceyn) returning id"
                : "update run set scheduleid = $scheduleid, status = $status, comment = $comment, startdate = $startdate," +
                  " enddate = $enddate, programids = $programids, isserviceyn = $isserviceyn where id = $id",
            ("$scheduleid", ScheduleItem.Id), ("$status", Status.ToString()), ("$comment", Comment),
            ("$startdate", StartDate), ("$enddate", _endDate), ("$programids", string.Join(",", ProgramIds)),
            ("$isserviceyn", IsService ? "Y" : "N"), ("$id", Id));
        if (Id == 0) Id = (long)command.ExecuteScalar();
        else command.ExecuteNonQuery();
    }

    /// <summary>Sets the final status, comment and end date and writes; a run that has ended stays ended.</summary>
    public void End(RunStatusEnum status, string comment = "")
    {
        if (_endDate is not null) return;
        Status = status;
        Comment = comment;
        _endDate = DateTime.Now;
        Write();
    }
}
