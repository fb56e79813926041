using System.Threading;
using FenraLor;
using Xunit;

public class TripDataTests
{
	static TripData Drive(int nKmh, double dblAirFlow)
	{
		TripData trip = new TripData();
		for (int i = 0; i < 8; i++)
		{
			trip.AddSpeed(nKmh);
			if (dblAirFlow > 0)
				trip.AddAirFlow(dblAirFlow);
			Thread.Sleep(100);
		}
		return trip;
	}

	[Fact]
	public void SteadySpeedGivesThatAverageAndItsDistance()
	{
		TripData trip = Drive(72, 0);
		Assert.Equal(72, trip.AverageSpeedInKmH, 3);
		double dblKm = 72.0 * trip.TotalTripTime / 3.6e6;
		Assert.InRange(trip.TotalTripDistanceInKm, dblKm * 0.97, dblKm * 1.03);
		Assert.InRange(trip.TotalTripDistanceInMiles, dblKm / 1.609 * 0.97, dblKm / 1.609 * 1.03);
	}

	[Fact]
	public void EconomyComesFromAirFlowAndIsNoneWithout()
	{
		TripData noAirFlow = Drive(90, 0);
		Assert.Equal(0, noAirFlow.GetAverageKmPerLitre);
		Assert.Equal(0, noAirFlow.GetAverageLitrePer100km);
		Assert.Equal(0, noAirFlow.GetFuelUsedInLitres);

		// 90 km/h on 10 g/s of air: 90 * 9.1581e6 / (3.6e6 * 10) = 22.9 km/l
		TripData trip = Drive(90, 10);
		Assert.InRange(trip.GetAverageKmPerLitre, 21.5, 24.5);
		Assert.InRange(trip.GetAverageLitrePer100km, 4.1, 4.65);
		Assert.InRange(trip.GetKmPerLitre, 21.5, 24.5);
	}
}
