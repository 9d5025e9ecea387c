/*
 * Holds one link between two spots in a song's pages, each side with its own position, page number
 * and zoom, plus a radius and a format version, and belongs to one owning Song.
 */
using System;

namespace SelbeVel
{
    public class Link
    {
        public const int CURRENT_VERSION = 1;

        public Link() { }

        public Link(int id, double startX, double startY, double endX, double endY, int startPage, int endPage,
            double startZoomX, double startZoomY, double endZoomX, double endZoomY, Song owner, int radius,
            int version)
        {
            Id = id;
            StartX = startX;
            StartY = startY;
            EndX = endX;
            EndY = endY;
            StartPage = startPage;
            EndPage = endPage;
            Owner = owner;
            StartZoomX = startZoomX;
            StartZoomY = startZoomY;
            EndZoomX = endZoomX;
            EndZoomY = endZoomY;
            Radius = radius;
            Version = version;
        }

        public Song Owner { get; set; }
        /// <summary>
        /// Unset ids and pages are -1, zooms start at 1, and Radius starts at
        /// DisplayConfig.LinkRadiusDefault.
        /// </summary>
        public int Id { get; set; } = -1;
        public double StartX { get; set; } = 0;
        public double StartY { get; set; } = 0;
        public double EndX { get; set; } = 0;
        public double EndY { get; set; } = 0;
        public int StartPage { get; set; } = -1;
        public int EndPage { get; set; } = -1;
        public double StartZoomX { get; set; } = 1;
        public double StartZoomY { get; set; } = 1;
        public double EndZoomX { get; set; } = 1;
        public double EndZoomY { get; set; } = 1;
        public int Radius { get; set; } = DisplayConfig.LinkRadiusDefault;
        public int Version { get; set; } = 1;
        /// <summary>
        /// Copies every value into a new Link but attaches it to newOwner, so a link can be moved
        /// onto a copied song without keeping a reference to the old song.
        /// </summary>
        public Link Clone(Song newOwner)
        {
            return new Link(Id, StartX, StartY, EndX, EndY, StartPage, EndPage, StartZoomX, StartZoomY, EndZoomX, EndZoomY,
                newOwner, Radius, Version);
        }
    }
}
