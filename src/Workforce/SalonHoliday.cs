/*
 * The holidays that have their own hours; BackupStore.Calendar's default leaves each one open.
 */
namespace RalvaTec.Local.Workforce;

public enum SalonHoliday
{
    GoodFriday = 0,
    EasterSaturday = 1,
    EasterSunday = 2,
    EasterMonday = 3,
    ChristmasEve = 4,
    ChristmasDay = 5,
    BoxingDay = 6,
    NewYearsEve = 7,
    NewYearsDay = 8,
}
