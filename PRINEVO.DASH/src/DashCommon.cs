using PRINEVO.File.ISO;
using PRINEVO.Common;
using PRINEVO.Media;
using PRINEVO.Network;
