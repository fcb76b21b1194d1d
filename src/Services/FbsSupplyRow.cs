/*
 * Wraps a supply for display, turning its fields into row text and announcing order-count changes
 * to bound views.
 */
using System.ComponentModel;
using GalviVik.Api;

namespace GalviVik.Services;

public sealed class FbsSupplyRow : INotifyPropertyChanged
{
	public FbsSupply Supply { get; }

	public int OrdersCount
	{
		get => _ordersCount;
		// Also raises OrdersText, derived from the count, so bound text refreshes.
		set
		{
			_ordersCount = value;
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(OrdersCount)));
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(OrdersText)));
		}
	}

	/// <summary>
	/// -1 means the count is unknown, and OrdersText then shows a dash.
	/// </summary>
	private int _ordersCount = -1;

	public string Id => Supply.Id;

	public string Title => ((Supply.Name.Length > 0) ? Supply.Name : Supply.Id);

	public string StateRu => Supply.Done ? "закрыта" : "открыта";

	public string OrdersText => (OrdersCount >= 0) ? OrdersCount.ToString() : "—";

	public string CreatedText
	{
		get
		{
			string raw = Supply.CreatedAt;
			if (raw.Length == 0)
			{
				return "";
			}
			// Unparseable dates are shown as stored; parsed ones convert to local time.
			if (!DateTimeOffset.TryParse(raw, out var dt))
			{
				return raw;
			}
			return dt.ToLocalTime().ToString("dd.MM.yyyy HH:mm");
		}
	}

	public event PropertyChangedEventHandler? PropertyChanged;

	public FbsSupplyRow(FbsSupply supply)
	{
		Supply = supply;
	}
}
