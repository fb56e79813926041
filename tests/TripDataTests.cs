using System.Diagnostics;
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
		// Average and current mpg, and fuel in gallons, are all in imperial gallons.
		Assert.InRange(trip.GetAverageMilesPerGallon / trip.GetMilesPerGallon, 0.93, 1.07);
	}

	[Fact]
	public void AStopMidTripLeavesTheAveragesOfTheWholeTrip()
	{
		TripData trip = new TripData();
		Stopwatch sw = Stopwatch.StartNew();
		foreach (int nKmh in new[] { 72, 72, 72, 72, 72, 72, 0, 0, 0, 72, 72, 72, 72, 72, 72 })
		{
			trip.AddSpeed(nKmh);
			trip.AddAirFlow(nKmh > 0 ? 10 : 3);
			Thread.Sleep(100);
		}
		// Moving at 72 km/h but for the slowing and starting: about 66 km/h.
		Assert.InRange(trip.AverageSpeedInKmH, 60, 72);
		// 10 g/s of air moving and 3 standing, with the changes in between: 8.5 g/s on average.
		double dblLitres = 8.5 * sw.ElapsedMilliseconds / 9.1581e6;
		Assert.InRange(trip.GetFuelUsedInLitres, dblLitres * 0.93, dblLitres * 1.07);
	}
}
