/*
 * Checks that report values follow the working drawing's units and precision: decimal distances,
 * angles in degrees-minutes-seconds, and feet-and-inches distances.
 */
using System;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.DataExtraction;
using Xunit;

namespace DataExtraction.Tests
{
    public class FormatTests
    {
        static string Format(object value, string format, UnitType unit, int lunits)
            => DxReport.GetFormatValue(value, new FormatInfo { Format = format, DataType = DataType.Double, UnitType = unit }, lunits);

        /// <summary>The report's formats follow the working drawing's units and precision.</summary>
        [Fact]
        public void ReportFormatsFollowTheWorkingDrawingUnits()
        {
            var db = new Database { Lunits = 2, Luprec = 2, Aunits = 1, Auprec = 4 };
            // The format is expected to read precision from the working database, so it is set
            // before formatting.
            HostApplicationServices.WorkingDatabase = db;
            Assert.Equal("18.50", Format(18.5, "%lu6", UnitType.Distance, db.Lunits));
            // 45°30'15" converted to radians reads back as "45d30'15\"".
            Assert.Equal("45d30'15\"", Format((45 + 30 / 60.0 + 15 / 3600.0) * Math.PI / 180, "%au5", UnitType.Angle, db.Lunits));

            db.Lunits = 4;
            db.Luprec = 4;
            // 18.5 inches is 1 foot 6.5 inches, so it is written "1'-6 1/2\"".
            Assert.Equal("1'-6 1/2\"", Format(18.5, "%lu6", UnitType.Distance, db.Lunits));
            // -143.99 rounds to -144 inches, which is -12 feet.
            Assert.Equal("-12'-0\"", Format(-143.99, "%lu6", UnitType.Distance, db.Lunits));
            // Areas in feet and inches are written in square inches.
            Assert.Equal("150.0000 sq in", Format(150.0, "%lu6", UnitType.Area, db.Lunits));
        }
    }
}
