/*
 * Greedy nesting of part instances onto one sheet: locked placements are kept, the remaining
 * instances are queued largest first, and each instance goes either into a free cavity of an
 * already placed part or onto the sheet at the lowest, then leftmost, free spot. A private
 * ShelfState holds every placed item together with a row cursor; each accepted candidate is
 * registered there and then advances the cursor, so later searches see it. If any single instance
 * cannot be placed, the whole run fails with no partial placements. Two public helpers check one
 * placement, or a whole list of placements, against the sheet and for overlap.
 */
using PlasmaNest.Core.Geometry;
using PlasmaNest.Core.Interfaces;
using PlasmaNest.Core.Nesting;

namespace PlasmaNest.Nesting;

public sealed class ClipperNestingEngine : INestingEngine
{
    public Task<NestResult> NestAsync(
        NestRequest request,
        IProgress<NestProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Placement runs on the thread pool. The token stops the task before it starts and is also
        // checked before each instance, so cancelling faults the task with
        // OperationCanceledException rather than returning a partial result.
        return Task.Run(() =>
        {
            var result = new NestResult { Success = true };
            var sheet = request.Sheet;
            var usableWidth = sheet.UsableWidth;
            var usableHeight = sheet.UsableHeight;
            var spacing = request.PartSpacing;
            var geometries = request.Geometries;

            if (usableWidth <= 0 || usableHeight <= 0)
            {
                return new NestResult
                {
                    Success = false,
                    ErrorMessage = "Некорректный размер листа или поля слишком большие"
                };
            }

            // Only locked existing placements survive. Unlocked ones are dropped and their parts
            // are placed again from the queue.
            var locked = request.ExistingPlacements.Where(p => p.IsLocked).ToList();
            result.Placements.AddRange(locked);

            var queue = new List<(PartDefinition Part, int Instance)>();
            foreach (var part in request.Parts)
            {
                // Locked copies count toward the part's quantity. For example, Quantity 5 with 2
                // locked queues 3 instances, numbered 0 to 2. When more are locked than requested,
                // Max clamps the count to zero.
                var lockedCount = request.ExistingPlacements.Count(p => p.PartDefinitionId == part.Id && p.IsLocked);
                var toPlace = Math.Max(0, part.Quantity - lockedCount);
                for (var i = 0; i < toPlace; i++)
                    queue.Add((part, i));
            }

            if (queue.Count == 0)
                return result;

            // Sorting puts the largest span over the 0° and 90° orientations first, with ties
            // broken by the 0° bounding-box area. Big parts then claim space before small ones
            // fill gaps and cavities.
            queue = queue
                .OrderByDescending(t => GetPartMaxDimension(t.Part, geometries))
                .ThenByDescending(t => GetPartArea(t.Part, geometries))
                .ToList();

            var totalCount = queue.Count;

            // At this point result.Placements holds only the locked placements, so the shelf
            // starts from them. Later placements are fed in through AddPlacement.
            var shelf = new ShelfState(sheet, spacing, result.Placements, request, geometries);
            // Used area is bounding-box area, not true material area. Utilization is therefore an
            // estimate that counts the empty corners of irregular parts.
            var usedArea = locked.Sum(p => EstimatePartArea(p, request.Parts, geometries));
            var sheetArea = usableWidth * usableHeight;

            for (var i = 0; i < queue.Count; i++)
            {
                cancellationToken.ThrowIfCancellationRequested();

                var (part, instanceIdx) = queue[i];
                var rotations = GetRotations(request.RotationMode, part.AllowedRotation);
                var candidate = FindBestPlacement(part, instanceIdx, rotations, geometries, sheet, spacing, shelf);

                // A null candidate also comes back when the part's geometry document is absent.
                // Either way, the run returns a failure and discards every placement made so far.
                if (candidate is null)
                {
                    var bounds = GetPartBounds(part, 0, geometries);
                    return new NestResult
                    {
                        Success = false,
                        ErrorMessage = $"Деталь «{part.Name}» ({bounds.Width:F0}×{bounds.Height:F0} мм) " +
                                       $"не помещается на лист {sheet.UsableWidth:F0}×{sheet.UsableHeight:F0} мм. " +
                                       "Попробуйте увеличить лист или повернуть детали вручную."
                    };
                }

                result.Placements.Add(candidate.Placement);
                // AddPlacement must come before the next search, because CanPlace,
                // CandidatePositions and cavity collection all read the placed list.
                if (geometries.TryGetValue(part.GeometryDocumentId, out var doc))
                    shelf.AddPlacement(candidate.Placement, doc, candidate.Bounds);
                usedArea += candidate.Area;
                shelf.AdvanceAfterPlacement(candidate);

                // For example, after the 3rd of 8 instances the reported progress is 3 * 100 / 8 =
                // 37.5.
                progress?.Report(new NestProgress
                {
                    PercentComplete = (i + 1) * 100.0 / totalCount,
                    Status = $"Деталь {i + 1} из {totalCount}"
                });
            }

            result.UsedAreaMm2 = usedArea;
            result.RemainingAreaMm2 = Math.Max(0, sheetArea - usedArea);
            result.UtilizationPercent = sheetArea > 0 ? usedArea / sheetArea * 100 : 0;

            return result;
        }, cancellationToken);
    }

    /// <summary>
    /// Cavities in already placed parts are tried before open sheet area, so a cavity fit wins even
    /// when a sheet spot with a lower score exists. Cavity regions are collected again on every
    /// call, because each new placement can add or fill a cavity.
    /// </summary>
    private static PlacementCandidate? FindBestPlacement(
        PartDefinition part,
        int instanceIdx,
        double[] rotations,
        IReadOnlyDictionary<Guid, GeometryDocument> geometries,
        SheetDefinition sheet,
        double spacing,
        ShelfState shelf)
    {
        if (!geometries.TryGetValue(part.GeometryDocumentId, out var doc))
            return null;

        var cavityRegions = PlacementTransform.CollectCavityRegions(
            shelf.PlacedItems.Select(p => (p.Document, p.Placement)));

        var cavityCandidate = TryPlaceInCavitiesByPriority(
            part, instanceIdx, rotations, doc, spacing, shelf, cavityRegions);
        if (cavityCandidate is not null)
            return cavityCandidate;

        return TryPlaceOnSheet(part, instanceIdx, rotations, geometries, doc, sheet, spacing, shelf);
    }

    /// <summary>
    /// Свободные полости перебираются по порядку; берётся лучшая позиция в первой полости, куда деталь помещается.
    /// </summary>
    private static PlacementCandidate? TryPlaceInCavitiesByPriority(
        PartDefinition part,
        int instanceIdx,
        double[] rotations,
        GeometryDocument doc,
        double spacing,
        ShelfState shelf,
        IReadOnlyList<CavityRegion> cavityRegions)
    {
        // A later region is tried only when no anchor with any rotation fits the current one.
        foreach (var region in cavityRegions)
        {
            PlacementCandidate? best = null;

            foreach (var rotation in rotations)
            {
                foreach (var anchor in PlacementTransform.SampleCavityAnchors(
                             region.Boundary, region.Obstacles, spacing))
                {
                    var placement = PlacementTransform.CreatePlacementAtAnchor(
                        part.Id, doc, anchor, rotation, instanceIdx);

                    if (!PlacementTransform.FitsInCavityRegion(
                            doc, placement, region.Boundary, region.Obstacles, spacing))
                        continue;
                    if (!shelf.CanPlace(doc, placement))
                        continue;

                    var bounds = PlacementTransform.GetPlacementBounds(doc, placement);
                    if (!bounds.IsValid)
                        continue;

                    // The score uses the same weighting as ScoreSheetPlacement, so within one
                    // region the lowest, then leftmost, then least-rotated position wins.
                    var orderScore = bounds.MinY * 1_000_000 + bounds.MinX * 1000 +
                                     Math.Abs(rotation) * 0.01;
                    var candidate = new PlacementCandidate(
                        placement, bounds, bounds.Width * bounds.Height, orderScore, true, region.EstimatedFreeArea);

                    if (best is null || candidate.Score < best.Score)
                        best = candidate;
                }
            }

            if (best is not null)
                return best;
        }

        return null;
    }

    /// <summary>
    /// Every rotation is tried against every candidate point, and the lowest-scoring valid position
    /// over all of them is returned. The result is null when no rotation fits anywhere.
    /// </summary>
    private static PlacementCandidate? TryPlaceOnSheet(
        PartDefinition part,
        int instanceIdx,
        double[] rotations,
        IReadOnlyDictionary<Guid, GeometryDocument> geometries,
        GeometryDocument doc,
        SheetDefinition sheet,
        double spacing,
        ShelfState shelf)
    {
        PlacementCandidate? best = null;

        foreach (var rotation in rotations)
        {
            var partBounds = GetPartBounds(part, rotation, geometries);
            if (!partBounds.IsValid || partBounds.Width <= 0 || partBounds.Height <= 0)
                continue;

            // A placement at the origin with only this rotation gives the rotated extents of the
            // geometry. These replace the bounds from GetPartBounds when they are valid and
            // non-degenerate.
            var mockPlacement = new PartPlacement { Rotation = rotation };
            var rotatedBounds = PlacementTransform.GetPlacementBounds(doc, mockPlacement);
            if (rotatedBounds.IsValid && rotatedBounds.Width > 0 && rotatedBounds.Height > 0)
                partBounds = rotatedBounds;

            // Candidate points and part sizes carry one spacing, so CandidatePositions keeps that
            // gap free on the far sides when it checks sheet limits.
            var w = partBounds.Width + spacing;
            var h = partBounds.Height + spacing;
            var usableWidth = sheet.UsableWidth;
            var usableHeight = sheet.UsableHeight;

            // This is only a coarse reject: it skips a rotation whose smaller side exceeds the
            // larger usable side. The exact boundary test is made later by CanPlace.
            if (Math.Min(partBounds.Width, partBounds.Height) > Math.Max(usableWidth, usableHeight) + spacing)
                continue;

            foreach (var (px, py) in shelf.CandidatePositions(w, h))
            {
                // Subtracting the bounds' minimum corner places the rotated box's lower-left
                // corner exactly on the candidate point. For example, px = 10 with MinX = -25
                // gives X = 35.
                var placement = new PartPlacement
                {
                    PartDefinitionId = part.Id,
                    X = px - partBounds.MinX,
                    Y = py - partBounds.MinY,
                    Rotation = rotation,
                    InstanceIndex = instanceIdx
                };

                if (!shelf.CanPlace(doc, placement))
                    continue;

                var placedBounds = PlacementTransform.GetPlacementBounds(doc, placement);
                if (!placedBounds.IsValid)
                    continue;

                var score = ScoreSheetPlacement(placedBounds, rotation);
                var candidate = new PlacementCandidate(
                    placement, placedBounds, placedBounds.Width * placedBounds.Height,
                    score, false);

                if (best is null || candidate.Score < best.Score)
                    best = candidate;
            }
        }

        return best;
    }

    /// <summary>
    /// The weights make Y dominate. For example, MinY 10, MinX 20 and a rotation of 90 score
    /// 10,000,000 + 20,000 + 0.9. One millimetre of Y equals 1000 mm of X, so X can outweigh Y only
    /// on sheets wider than that. Rotation only breaks exact ties.
    /// </summary>
    private static double ScoreSheetPlacement(BoundingBox bounds, double rotation)
    {
        return bounds.MinY * 1_000_000 + bounds.MinX * 1000 + Math.Abs(rotation) * 0.01;
    }

    private static double GetPartMaxDimension(PartDefinition part, IReadOnlyDictionary<Guid, GeometryDocument> geometries)
    {
        // The largest extent over 0° and 90° is used for sorting, whatever rotations the part
        // actually allows.
        var rotations = new[] { 0.0, 90.0 };
        double max = 0;
        foreach (var rot in rotations)
        {
            var b = GetPartBounds(part, rot, geometries);
            if (b.IsValid)
                max = Math.Max(max, Math.Max(b.Width, b.Height));
        }

        return max;
    }

    private static double GetPartArea(PartDefinition part, IReadOnlyDictionary<Guid, GeometryDocument> geometries)
    {
        var bounds = GetPartBounds(part, 0, geometries);
        return bounds.IsValid ? bounds.Width * bounds.Height : 0;
    }

    /// <summary>
    /// Placements whose part is not in the request add zero area. The area is the bounding box at
    /// the placement's rotation.
    /// </summary>
    private static double EstimatePartArea(PartPlacement placement, IEnumerable<PartDefinition> parts,
        IReadOnlyDictionary<Guid, GeometryDocument> geometries)
    {
        var part = parts.FirstOrDefault(p => p.Id == placement.PartDefinitionId);
        if (part is null)
            return 0;
        var bounds = GetPartBounds(part, placement.Rotation, geometries);
        return bounds.IsValid ? bounds.Width * bounds.Height : 0;
    }

    /// <summary>
    /// Score is lower-is-better. CavityFreeArea is filled only for cavity candidates and stays 0
    /// otherwise.
    /// </summary>
    private sealed record PlacementCandidate(
        PartPlacement Placement,
        BoundingBox Bounds,
        double Area,
        double Score,
        bool IsCavityPlacement,
        double CavityFreeArea = 0);

    private sealed record PlacedItem(
        PartPlacement Placement,
        GeometryDocument Document,
        BoundingBox Bounds);

    /// <summary>
    /// Упрощённый алгоритм полок: кандидаты на ребрах рам и правом/верхнем краю полосы.
    /// </summary>
    private sealed class ShelfState
    {
        /// <summary>
        /// CurrentX and RowY mark where the current row continues. RowMaxHeight is the height of
        /// that row plus spacing, and the next row starts at RowY + RowMaxHeight.
        /// </summary>
        public double CurrentX { get; set; }
        public double RowY { get; set; }
        public double RowMaxHeight { get; set; }

        private readonly SheetDefinition _sheet;
        private readonly double _spacing;
        private readonly List<PlacedItem> _placed = new();

        public ShelfState(
            SheetDefinition sheet,
            double spacing,
            IEnumerable<PartPlacement> existing,
            NestRequest request,
            IReadOnlyDictionary<Guid, GeometryDocument> geometries)
        {
            _sheet = sheet;
            _spacing = spacing;
            CurrentX = sheet.LeftMargin;
            RowY = sheet.BottomMargin;
            RowMaxHeight = 0;

            // Existing placements whose part or geometry is unknown, or whose bounds are invalid,
            // are left out. They then never block later parts.
            foreach (var placement in existing)
            {
                var part = request.Parts.FirstOrDefault(p => p.Id == placement.PartDefinitionId);
                if (part is null || !geometries.TryGetValue(part.GeometryDocumentId, out var doc))
                    continue;

                var bounds = PlacementTransform.GetPlacementBounds(doc, placement);
                if (!bounds.IsValid)
                    continue;

                _placed.Add(new PlacedItem(placement, doc, bounds));
            }

            // With locked items present, the cursor resumes right of the rightmost one, on the row
            // of the lowest one. For example, items at MinY 0 reaching MaxY 40 and 60, with
            // spacing 5, give RowY = 0 and RowMaxHeight = 65.
            if (_placed.Count > 0)
            {
                CurrentX = _placed.Max(o => o.Bounds.MaxX) + spacing;
                RowY = _placed.Min(o => o.Bounds.MinY);
                RowMaxHeight = _placed
                    .Where(o => Math.Abs(o.Bounds.MinY - RowY) < 0.01)
                    .Max(o => o.Bounds.MaxY - RowY) + spacing;
            }
        }

        public IReadOnlyList<PlacedItem> PlacedItems => _placed;

        public void AddPlacement(PartPlacement placement, GeometryDocument document, BoundingBox bounds) =>
            _placed.Add(new PlacedItem(placement, document, bounds));

        public void AdvanceAfterPlacement(PlacementCandidate candidate)
        {
            // Cavity placements sit inside another part and use no row space, so the cursor is not
            // moved.
            if (candidate.IsCavityPlacement)
                return;

            // A part on the current row (within 0.01 mm) extends it. Any other part starts a new
            // row at its own bottom edge.
            if (Math.Abs(candidate.Bounds.MinY - RowY) < 0.01)
            {
                CurrentX = Math.Max(CurrentX, candidate.Bounds.MaxX + _spacing);
                RowMaxHeight = Math.Max(RowMaxHeight, candidate.Bounds.Height + _spacing);
                return;
            }

            RowY = candidate.Bounds.MinY;
            CurrentX = candidate.Bounds.MaxX + _spacing;
            RowMaxHeight = candidate.Bounds.Height + _spacing;
        }

        /// <summary>Полость пластины разрешена только если деталь реально не торчит за границы листа.</summary>
        public bool CanPlace(GeometryDocument candidateDoc, PartPlacement candidatePlacement)
        {
            var candidateBounds = PlacementTransform.GetPlacementBounds(candidateDoc, candidatePlacement);
            if (!candidateBounds.IsValid)
                return false;

            // The sheet limits are taken from the left and bottom margins plus the usable size,
            // with 0.01 mm of slack, so rounding at an edge does not reject a part.
            var maxX = _sheet.LeftMargin + _sheet.UsableWidth;
            var maxY = _sheet.BottomMargin + _sheet.UsableHeight;
            var minX = _sheet.LeftMargin;
            var minY = _sheet.BottomMargin;
            const double tol = 0.01;

            if (candidateBounds.MinX < minX - tol || candidateBounds.MinY < minY - tol ||
                candidateBounds.MaxX > maxX + tol || candidateBounds.MaxY > maxY + tol)
                return false;

            foreach (var other in _placed)
            {
                // A part lying inside another part's cavity is allowed even though their outlines
                // overlap. Only real material overlap within the spacing rejects the candidate.
                if (PlacementTransform.IsNestedInsideHostCavity(
                        candidateDoc, candidatePlacement, other.Document, other.Placement, _spacing))
                    continue;

                if (PlacementTransform.PartsMaterialOverlap(
                        candidateDoc, candidatePlacement, other.Document, other.Placement, _spacing))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Candidates are the usable lower-left corner, the shelf cursor, the start of the next
        /// row, and the point right of and the point above each placed item. The HashSet drops
        /// exact duplicates. Points where a partW by partH box would cross the usable top or right
        /// edge are removed, and the rest are returned bottom-to-top, then left-to-right.
        /// </summary>
        public IEnumerable<(double X, double Y)> CandidatePositions(double partW, double partH)
        {
            var maxX = _sheet.LeftMargin + _sheet.UsableWidth;
            var maxY = _sheet.BottomMargin + _sheet.UsableHeight;

            var set = new HashSet<(double X, double Y)>
            {
                (_sheet.LeftMargin, _sheet.BottomMargin),
                (CurrentX, RowY)
            };

            var nextRowY = RowY + RowMaxHeight;
            if (nextRowY + partH <= maxY + 0.01)
                set.Add((_sheet.LeftMargin, nextRowY));

            foreach (var item in _placed)
            {
                var rx = item.Bounds.MaxX + _spacing;
                if (rx + partW <= maxX + 0.01)
                    set.Add((rx, item.Bounds.MinY));

                var ty = item.Bounds.MaxY + _spacing;
                if (ty + partH <= maxY + 0.01)
                    set.Add((item.Bounds.MinX, ty));
            }

            return set
                .Where(c => c.X + partW <= maxX + 0.01 && c.Y + partH <= maxY + 0.01)
                .OrderBy(c => c.Y)
                .ThenBy(c => c.X)
                .Select(c => (c.X, c.Y));
        }
    }

    /// <summary>
    /// This check uses the sheet's full width and height minus the right and top margins, with no
    /// tolerance. It compares against request.ExistingPlacements only, skipping any that share the
    /// checked placement's PartInstanceId.
    /// </summary>
    public PlacementStatus ValidatePlacement(PartPlacement placement, NestRequest request,
        IReadOnlyDictionary<Guid, GeometryDocument> geometries)
    {
        var sheet = request.Sheet;
        var part = request.Parts.FirstOrDefault(p => p.Id == placement.PartDefinitionId);
        // An unknown part or missing geometry is reported as OutsideSheet, because this status has
        // no separate value for it.
        if (part is null)
            return PlacementStatus.OutsideSheet;
        if (!geometries.TryGetValue(part.GeometryDocumentId, out var doc))
            return PlacementStatus.OutsideSheet;

        var bounds = PlacementTransform.GetPlacementBounds(doc, placement);
        if (!bounds.IsValid)
            return PlacementStatus.OutsideSheet;

        if (bounds.MinX < sheet.LeftMargin || bounds.MinY < sheet.BottomMargin ||
            bounds.MaxX > sheet.Width - sheet.RightMargin ||
            bounds.MaxY > sheet.Height - sheet.TopMargin)
            return PlacementStatus.OutsideSheet;

        foreach (var other in request.ExistingPlacements.Where(p => p.PartInstanceId != placement.PartInstanceId))
        {
            var otherPart = request.Parts.FirstOrDefault(p => p.Id == other.PartDefinitionId);
            // Other placements whose part or geometry cannot be resolved are ignored rather than
            // reported.
            if (otherPart is not null && geometries.TryGetValue(otherPart.GeometryDocumentId, out var otherDoc))
            {
                if (PlacementTransform.PartsMaterialOverlap(
                        doc, placement, otherDoc, other, request.PartSpacing))
                    return PlacementStatus.Collision;
            }
        }

        return PlacementStatus.Valid;
    }

    /// <summary>
    /// Placements are compared pairwise, about n²/2 overlap tests, and the method returns true at
    /// the first overlapping pair. Placements with an unknown part or missing geometry are left out
    /// of the comparison.
    /// </summary>
    public bool CheckCollisions(IReadOnlyList<PartPlacement> placements, NestRequest request,
        IReadOnlyDictionary<Guid, GeometryDocument> geometries)
    {
        var docs = new List<(PartPlacement Placement, GeometryDocument Doc)>();
        foreach (var placement in placements)
        {
            var part = request.Parts.FirstOrDefault(p => p.Id == placement.PartDefinitionId);
            if (part is not null && geometries.TryGetValue(part.GeometryDocumentId, out var doc))
                docs.Add((placement, doc));
        }

        for (var i = 0; i < docs.Count; i++)
        {
            for (var j = i + 1; j < docs.Count; j++)
            {
                if (PlacementTransform.PartsMaterialOverlap(
                        docs[i].Doc, docs[i].Placement,
                        docs[j].Doc, docs[j].Placement,
                        request.PartSpacing))
                    return true;
            }
        }

        return false;
    }

    private static double[] GetRotations(RotationMode requestMode, RotationMode partMode)
    {
        // Free at the request level defers to the part's own mode. Any other request mode
        // overrides every part.
        var mode = requestMode == RotationMode.Free ? partMode : requestMode;
        // Modes not listed here fall back to the four right angles.
        return mode switch
        {
            RotationMode.Fixed0 => new[] { 0.0 },
            RotationMode.Fixed90 => new[] { 90.0 },
            RotationMode.Fixed180 => new[] { 180.0 },
            RotationMode.Fixed270 => new[] { 270.0 },
            RotationMode.Free => new[] { 0.0, 90, 180, 270 },
            RotationMode.FreeAngleFine => new[] { 0.0, 45, 90, 135, 180, 225, 270, 315 },
            _ => new[] { 0.0, 90, 180, 270 }
        };
    }

    /// <summary>
    /// When the geometry is missing or has no contours, a 100 by 100 box stands in, so sorting and
    /// area estimates still get a size. If the rotated bounds are degenerate, the unrotated
    /// document bounds are used instead.
    /// </summary>
    private static BoundingBox GetPartBounds(PartDefinition part, double rotation,
        IReadOnlyDictionary<Guid, GeometryDocument> geometries)
    {
        if (!geometries.TryGetValue(part.GeometryDocumentId, out var doc) || doc.Contours.Count == 0)
            return new BoundingBox(0, 0, 100, 100);

        var placement = new PartPlacement { Rotation = rotation };
        var bounds = PlacementTransform.GetPlacementBounds(doc, placement);
        if (bounds.IsValid && bounds.Width > 0 && bounds.Height > 0)
            return bounds;

        var documentBounds = PlacementTransform.GetDocumentBounds(doc);
        return documentBounds.IsValid ? documentBounds : new BoundingBox(0, 0, 100, 100);
    }
}
