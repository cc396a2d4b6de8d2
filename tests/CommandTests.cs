/*
 * Runs each command by name through the example host on a small drawing, answering its prompts
 * on standard input, and reads the CSV that it writes to the desktop of a temporary HOME. Console
 * and HOME belong to the whole process, so every test stays in this one class and they run in turn.
 */
using System;
using System.IO;
using ComparePoints2024.Example;
using Xunit;

public class CommandTests
{
    private readonly string home = Directory.CreateTempSubdirectory().FullName;
    private readonly string desktop;

    public CommandTests()
    {
        desktop = Directory.CreateDirectory(Path.Combine(home, "Desktop")).FullName;
        Environment.SetEnvironmentVariable("HOME", home);
        // Point 3 lies 0.626 from point 1, just past the tolerance that point 2 meets exactly.
        File.WriteAllLines(Path.Combine(home, "drawing.txt"), new[]
        {
            "POINT 1 2 3 101.25 cl edge",
            "POINT 2 2.375 3.5 100.5 CL",
            "POINT 3 2 2.374 100.5 XCL1",
            "POINT 4 5 5 102",
            "POINT 5 13 14 99 CL",
            "TIN S1 0 0 100 10 0 102 10 10 104",
            "TIN S1 0 0 100 10 10 104 0 10 102",
            "ALIGNMENT A1 0 0 10 0 10 10",
        });
    }

    private string Run(string input)
    {
        Host.Open(Path.Combine(home, "drawing.txt"));
        Console.SetIn(new StringReader(input));
        StringWriter output = new StringWriter();
        Console.SetOut(output);
        Host.Run();
        return output.ToString();
    }

    private string[] Csv(string name) => File.ReadAllLines(Path.Combine(desktop, name));

    [Fact]
    public void PointToPointWritesPairsUpToTheTolerance()
    {
        Run("POINT2POINTCOMP\n0.625\n");
        Assert.Equal(new[]
        {
            "ID1,E1,N1,Z1,Desc1,ID2,E2,N2,Z2,Desc2,DE,DN,DZ",
            "1,2.000,3.000,101.250,cl edge,2,2.375,3.500,100.500,CL,0.375,0.500,-0.750",
        }, Csv("Point_Point_Diff.csv"));
    }

    [Fact]
    public void PointToSurfaceWritesHeightsAndAddsDifferencePoints()
    {
        // Point 4 has no description and point 5 lies off the surface; a later POINT2POINTCOMP pairs
        // each new point with the point that it was made from.
        string output = Run("POINT2SURFACECOMP\nS1\ncl\nPOINT2POINTCOMP\n0\n");
        Assert.Contains("Created 3 new points.", output);
        Assert.Equal(new[]
        {
            "PointID,Easting,Northing,PointZ,SurfaceZ,Difference",
            "1,2.000,3.000,101.250,101.000,0.250",
            "2,2.375,3.500,100.500,101.175,-0.675",
            "3,2.000,2.374,100.500,100.875,-0.375",
        }, Csv("Point_Surface_Diff.csv"));
        Assert.Equal(new[]
        {
            "ID1,E1,N1,Z1,Desc1,ID2,E2,N2,Z2,Desc2,DE,DN,DZ",
            "1,2.000,3.000,101.250,cl edge,6,2.000,3.000,0.250,Z DIFF,0.000,0.000,-101.000",
            "2,2.375,3.500,100.500,CL,7,2.375,3.500,-0.675,Z DIFF,0.000,0.000,-101.175",
            "3,2.000,2.374,100.500,XCL1,8,2.000,2.374,-0.375,Z DIFF,0.000,0.000,-100.875",
        }, Csv("Point_Point_Diff.csv"));
    }

    [Fact]
    public void PointToAlignmentMeasuresAlongAndFromTheBaseCurve()
    {
        // Point 5 lies past the alignment's end and is measured to that end.
        Run("POINT2ALIGNMENTCOMP\nA1\nCL\n");
        Assert.Equal(new[]
        {
            "PointID,Easting,Northing,Elevation,Description,ApproxStation,ApproxOffset",
            "1,2.000,3.000,101.250,cl edge,2.000,3.000",
            "2,2.375,3.500,100.500,CL,2.375,3.500",
            "3,2.000,2.374,100.500,XCL1,2.000,2.374",
            "5,13.000,14.000,99.000,CL,20.000,5.000",
        }, Csv("Approx_Stations_From_BaseCurve.csv"));
    }

    [Theory]
    [InlineData("POINT2POINTCOMP\n")]
    [InlineData("POINT2SURFACECOMP\nS1\n")]
    [InlineData("POINT2ALIGNMENTCOMP\nA1\n")]
    public void CancelledPromptWritesNoFile(string input)
    {
        Run(input);
        Assert.Empty(Directory.GetFiles(desktop));
    }
}
