namespace CService.Model.Shared.Schedule;

/// <summary>Distribution download and build; a job's copy with IsIndividual false means the global settings apply.</summary>
public class DistrSettings
{
    public bool IsIndividual { get; set; }
    public bool DoDownload { get; set; }
    public bool DoFullDistr { get; set; }
    public bool DoFullZip { get; set; }
    public bool DoSfx { get; set; }
    public string SaveFilesPath { get; set; }

    public DistrSettings Clone() => (DistrSettings)MemberwiseClone();

    public void FillFrom(DistrSettings other)
    {
        IsIndividual = other.IsIndividual;
        DoDownload = other.DoDownload;
        DoFullDistr = other.DoFullDistr;
        DoFullZip = other.DoFullZip;
        DoSfx = other.DoSfx;
        SaveFilesPath = other.SaveFilesPath;
    }
}
