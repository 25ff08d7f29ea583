// Stand-in for the CAD host's Open API (catalogs), written from the callers in src, not the host's
// own code. The stand-in's own small catalog: common profiles, materials, bolt standards, user
// property definitions and components, as plain text rows that the catalog classes parse.
namespace Tekla.Structures.Catalogs
{
    internal static class CatalogData
    {
        /// <summary>Library profiles: name, type, then h b s t r (I, U), h b t r (L).</summary>
        internal const string LibraryProfiles = @"
IPE80 I 80 46 3.8 5.2 5
IPE100 I 100 55 4.1 5.7 7
IPE120 I 120 64 4.4 6.3 7
IPE140 I 140 73 4.7 6.9 7
IPE160 I 160 82 5 7.4 9
IPE180 I 180 91 5.3 8 9
IPE200 I 200 100 5.6 8.5 12
IPE220 I 220 110 5.9 9.2 12
IPE240 I 240 120 6.2 9.8 15
IPE270 I 270 135 6.6 10.2 15
IPE300 I 300 150 7.1 10.7 15
IPE330 I 330 160 7.5 11.5 18
IPE360 I 360 170 8 12.7 18
IPE400 I 400 180 8.6 13.5 21
IPE450 I 450 190 9.4 14.6 21
IPE500 I 500 200 10.2 16 21
IPE550 I 550 210 11.1 17.2 24
IPE600 I 600 220 12 19 24
HEA100 I 96 100 5 8 12
HEA120 I 114 120 5 8 12
HEA140 I 133 140 5.5 8.5 12
HEA160 I 152 160 6 9 15
HEA180 I 171 180 6 9.5 15
HEA200 I 190 200 6.5 10 18
HEA220 I 210 220 7 11 18
HEA240 I 230 240 7.5 12 21
HEA260 I 250 260 7.5 12.5 24
HEA280 I 270 280 8 13 24
HEA300 I 290 300 8.5 14 27
HEA320 I 310 300 9 15.5 27
HEA340 I 330 300 9.5 16.5 27
HEA360 I 350 300 10 17.5 27
HEA400 I 390 300 11 19 27
HEB100 I 100 100 6 10 12
HEB120 I 120 120 6.5 11 12
HEB140 I 140 140 7 12 12
HEB160 I 160 160 8 13 15
HEB180 I 180 180 8.5 14 15
HEB200 I 200 200 9 15 18
HEB220 I 220 220 9.5 16 18
HEB240 I 240 240 10 17 21
HEB260 I 260 260 10 17.5 24
HEB280 I 280 280 10.5 18 24
HEB300 I 300 300 11 19 27
HEB320 I 320 300 11.5 20.5 27
HEB340 I 340 300 12 21.5 27
HEB360 I 360 300 12.5 22.5 27
HEB400 I 400 300 13.5 24 27
UPN80 U 80 45 6 8 8
UPN100 U 100 50 6 8.5 8.5
UPN120 U 120 55 7 9 9
UPN140 U 140 60 7 10 10
UPN160 U 160 65 7.5 10.5 10.5
UPN180 U 180 70 8 11 11
UPN200 U 200 75 8.5 11.5 11.5
UPN220 U 220 80 9 12.5 12.5
UPN240 U 240 85 9.5 13 13
UPN260 U 260 90 10 14 14
UPN280 U 280 95 10 15 15
UPN300 U 300 100 10 16 16
L50X50X5 L 50 50 5 7
L60X60X6 L 60 60 6 8
L70X70X7 L 70 70 7 9
L80X80X8 L 80 80 8 10
L90X90X9 L 90 90 9 11
L100X100X10 L 100 100 10 12
L120X120X12 L 120 120 12 13
L150X150X15 L 150 150 15 16
L100X50X8 L 100 50 8 9
";

        /// <summary>Parametric prefixes: prefix, type, the symbols of the string in order, the prefix's default values.</summary>
        internal const string ParametricProfiles = @"
PL PL t*b 10 100
FPL PL t*b 10 100
BPL PL t*b 20 200
FL PL t*b 10 100
RHS P h*b*t 100 50 5
SHS P h*b*t 100 100 5
CHS PD d*t 100 5
PD PD d*t 100 5
D D d 20
";

        /// <summary>Materials: name, type, profile density, plate density, modulus, Poisson's ratio, thermal dilatation, aliases.</summary>
        internal const string Materials = @"
S235JR STEEL 7850 7850 210000 0.3 1.2E-05 S235
S275JR STEEL 7850 7850 210000 0.3 1.2E-05 S275
S355JR STEEL 7850 7850 210000 0.3 1.2E-05 S355
S355J2 STEEL 7850 7850 210000 0.3 1.2E-05
S460M STEEL 7850 7850 210000 0.3 1.2E-05
C25/30 CONCRETE 2500 2500 31000 0.2 1E-05
C30/37 CONCRETE 2500 2500 33000 0.2 1E-05
C35/45 CONCRETE 2500 2500 34000 0.2 1E-05
C24 TIMBER 420 420 11000 0.3 5E-06
GL24h TIMBER 420 420 11500 0.3 5E-06
ZINC MISC 7140 7140 108000 0.25 3E-05
";

        /// <summary>Bolt standards: standard, kind (BOLT or STUD), sizes, lengths.</summary>
        internal const string Bolts = @"
8.8XOX BOLT 12,16,20,24,27,30 30,40,50,60,70,80,90,100,120,140,160,180,200
10.9XOX BOLT 12,16,20,24,27,30 30,40,50,60,70,80,90,100,120,140,160,180,200
4.6CSK BOLT 12,16,20 30,40,50,60,70,80
NELSON STUD 16,19,22 75,100,125,150
";

        /// <summary>User properties: name, type (INT, DOUBLE, STRING), object types, label, default, options (value=label;...).</summary>
        internal const string UserProperties = @"
comment|STRING|PART,ASSEMBLY,BOLT,WELD|Comment||
USER_FIELD_1|STRING|PART,ASSEMBLY|User field 1||
USER_FIELD_2|STRING|PART,ASSEMBLY|User field 2||
USER_FIELD_3|STRING|PART,ASSEMBLY|User field 3||
USER_FIELD_4|STRING|PART,ASSEMBLY|User field 4||
FIRE_RATING|INT|PART|Fire rating|0|0=None;30=R30;60=R60;90=R90
SHEAR1|DOUBLE|PART|Shear force at start|0|
SHEAR2|DOUBLE|PART|Shear force at end|0|
PAINT|INT|PART|Painted|0|0=No;1=Yes
";

        /// <summary>Components: number, name, type (CONNECTION, DETAIL, SEAM, COMPONENT).</summary>
        internal const string Components = @"
144 End plate|CONNECTION
146 Fin plate|CONNECTION
1004 Base plate|DETAIL
1047 Stiffeners|DETAIL
11 Angle seam|SEAM
";
    }
}
