namespace CService.Model.Shared;

/// <summary>This product's licence identity, passed to the licence client.</summary>
public class ProgramCommonInfo
{
    public string ProgId = "CSERVICE";
    public string ProgVer = "1.0";
    public string ProgMask = "cservice";
    public string fileName = "CService.exe";
}
