namespace GalviVik.Api;

// Поставка FBS (WB marketplace): id, имя, дата создания (ISO), закрыта ли.
public sealed class FbsSupply
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string CreatedAt { get; set; } = "";
    public bool Done { get; set; }
}
