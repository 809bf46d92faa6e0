namespace FenbeTia.Scanning
{
    public static class PageSkew
    {
        public const double MaxFineDegrees = 45;
        public const double PixelDegrees = .01;

        public static (int Width, int Height) Bounds(int width, int height, double degreesClockwise)
        {
            // Near-zero angles and empty sizes skip the trigonometry; the bounds are never smaller
            // than 1x1.
            if(width<1||height<1||Math.Abs(degreesClockwise)<.05) return(Math.Max(1,width),Math.Max(1,height));
            var points=new[]{MapRaw(0,0,width,height,degreesClockwise),MapRaw(width,0,width,height,degreesClockwise),MapRaw(0,height,width,height,degreesClockwise),MapRaw(width,height,width,height,degreesClockwise)};
            var min_x=points.Min(point=>point.X);
            var min_y=points.Min(point=>point.Y);
            var max_x=points.Max(point=>point.X);
            var max_y=points.Max(point=>point.Y);
            // Rounded up so the rotated corners fit, e.g. 100x50 at 90 degrees gives 50x100.
            return(Math.Max(1,(int)Math.Ceiling(max_x-min_x)),Math.Max(1,(int)Math.Ceiling(max_y-min_y)));
        }
        public static (double X,double Y) Map(double x,double y,int width,int height,double degreesClockwise)
        {
            var raw=MapRaw(x,y,width,height,degreesClockwise);
            // Moves the rotated bounding box so its top-left corner is at (0,0) in the output
            // bitmap.
            var origin=Origin(width,height,degreesClockwise);
            return(raw.X-origin.X,raw.Y-origin.Y);
        }
        /// <summary>Maps a point in the corrected bitmap back to source page-local coordinates.</summary>
        public static (double X,double Y) Unmap(double x,double y,int width,int height,double degreesClockwise)
        {
            var origin=Origin(width,height,degreesClockwise);
            return Inverse(x+origin.X,y+origin.Y,width,height,degreesClockwise);
        }
        /// <summary>Scale that keeps the rectangle fully inside the corrected bitmap (at most the identity).</summary>
        public static double FitScale(double width,double height,double degreesClockwise)
        {
            if(width<1||height<1) return 1;
            var degrees=Math.Abs(degreesClockwise%180);
            if(degrees>90) degrees=180-degrees;
            var angle=degreesClockwise*Math.PI/180;
            var cos=Math.Abs(Math.Cos(angle));
            var sin=Math.Abs(Math.Sin(angle));
            // Angles up to 12 degrees are not scaled; from 12 to 20 the scale ramps linearly
            // toward the full fit.
            if(sin<.0001||degrees<=12) return 1;
            // Fit scale for the rotated rectangle, e.g. a 100x100 square at 45 degrees gives
            // 100/141.4, about 0.707.
            var fit=Math.Min(width/(width*cos+height*sin),height/(width*sin+height*cos));
            var ramp=Math.Clamp((degrees-12)/8,0,1);
            return 1+(fit-1)*ramp;
        }
        /// <summary>Viewer-only placement for a corrected bitmap: rotates and fits it inside the original frame.</summary>
        public static (double X,double Y) MapOnPage(double x,double y,int width,int height,double degreesClockwise)
        {
            var raw=MapRaw(x,y,width,height,degreesClockwise);
            var fit=FitScale(width,height,degreesClockwise);
            var middle_x=width/2.0;
            var middle_y=height/2.0;
            return(middle_x+(raw.X-middle_x)*fit,middle_y+(raw.Y-middle_y)*fit);
        }
        /// <summary>Viewer inverse of the rotation in one bitmap, without the display fit to the original frame.</summary>
        public static (double X,double Y) UnmapView(double x,double y,int width,int height,double degreesClockwise)
            => Inverse(x,y,width,height,degreesClockwise);
        /// <summary>Viewer inverse of <see cref="MapOnPage"/>.</summary>
        public static (double X,double Y) UnmapOnPage(double x,double y,int width,int height,double degreesClockwise)
        {
            var fit=FitScale(width,height,degreesClockwise);
            var middle_x=width/2.0;
            var middle_y=height/2.0;
            // Undoes the display scale about the centre before undoing the rotation.
            var source_x=middle_x+(x-middle_x)/fit;
            var source_y=middle_y+(y-middle_y)/fit;
            return Inverse(source_x,source_y,width,height,degreesClockwise);
        }
        static (double X,double Y) Inverse(double x,double y,int width,int height,double degreesClockwise)
        {
            // The negated angle rotates back through the same centre that MapRaw uses.
            var angle=-degreesClockwise*Math.PI/180;
            var cos=Math.Cos(angle);
            var sin=Math.Sin(angle);
            var middle_x=width/2.0;
            var middle_y=height/2.0;
            var shifted_x=x-middle_x;
            var shifted_y=y-middle_y;
            return(middle_x+shifted_x*cos-shifted_y*sin,middle_y+shifted_x*sin+shifted_y*cos);
        }
        public static double SuggestCorrection(bool[] ink,int width,int height)
        {
            if(TryTextCorrection(ink,width,height) is {} text_correction)
                return text_correction;
            var angle=BestAngle(ink,width,height);
            return Math.Abs(angle.Degrees)>=PixelDegrees?angle.Degrees:0;
        }
        /// <summary>
        /// Combined fine correction for a page whose 0/90/180/270 orientation is already known.
        /// Text may be rotated independently from the page's grid/ruled lines, so estimate both
        /// and keep whichever source agrees. Text of ruled notes follows the paper. Unruled pages
        /// are usually aligned to the scanner edges, but may legitimately carry a small page tilt.
        /// </summary>
        public static double SuggestSkew(bool[] ink,int width,int height,int quarterTurns)
        {
            var turned=RotateQuarter(ink,width,height,quarterTurns);
            return KeepInFormat(SuggestCorrection(turned.Ink,turned.Width,turned.Height),MeasureRules(turned.Ink,turned.Width,turned.Height));
        }
        /// <summary>
        /// Additional correction for the picture already shown on screen.
        /// Returns the rotation to add in that displayed picture. This is deliberately not an
        /// absolute skew, so it keeps helping after the previous pass has already straightened it.
        /// </summary>
        public static double SuggestResidual(bool[] ink,int width,int height,int quarterTurns,double currentSkew)
        {
            // Applies the rotation already shown, so the result measures only what remains in that
            // picture.
            var shown=RotateInView(ink,width,height,PageRotation.Combine(quarterTurns,currentSkew));
            return SuggestSkew(shown,width,height,0);
        }
        /// <summary>Rotates inside the producer's original frame, turning uncovered area white.</summary>
        public static bool[] RotateInView(bool[] ink,int width,int height,double degreesClockwise)
        {
            // Returns the input array itself, not a copy, when the angle is under 0.05 degrees or
            // the buffer is too small.
            if(Math.Abs(degreesClockwise)<.05||width<1||height<1||ink.Length<width*height) return ink;
            var result=new bool[width*height];
            for(var y=0;y<height;y++)
            {
                var row=y*width;
                for(var x=0;x<width;x++)
                {
                    var source=Inverse(x,y,width,height,degreesClockwise);
                    var u=(int)Math.Round(source.X);
                    var v=(int)Math.Round(source.Y);
                    // Destination pixels whose source falls outside the frame stay false, which is
                    // white or no ink.
                    if((uint)u<(uint)width&&(uint)v<(uint)height) result[row+x]=ink[v*width+u];
                }
            }
            return result;
        }
        /// <summary>Resolves the 90 degree reading of ruled pages and keeps normal writing in [-45,45].</summary>
        public static double KeepInFormat(double textDegrees,RuledAngle ruled)
        {
            // Just under 45 degrees, because a reading at 45 cannot tell which of the two axes it
            // belongs to.
            var ruled_is_confident=ruled.Confidence>=.18&&Math.Abs(ruled.Degrees)<44.8;
            // Inside the familiar ± 45 range the ruled axes may confirm or replace the text reading.
            if(Math.Abs(textDegrees)<=44.8)
            {
                var merged=Merge(textDegrees,ruled);
                if(Math.Abs(merged)<44.8)return merged;
            }
            if(ruled_is_confident)return ruled.Degrees;
            var text=textDegrees;
            while(text>MaxFineDegrees)text-=90;
            while(text<-MaxFineDegrees)text+=90;
            return Math.Abs(text)<44.8?text:0;
        }
        /// <summary>
        /// A real note-taking app draws full-length horizontal pen rules; letters are too short,
        /// and a page grid vote is too easily split by contour outlines or writing. Returns null
        /// when that longer evidence is absent. This never changes an existing sideways choice.
        /// </summary>
        public static double? LongRuleCorrection(bool[] ink,int width,int height)
        {
            if(width<32||height<32||ink.Length<width*height) return null;
            var candidates=ThinHorizontalPoints(ink,width,height);
            if(candidates.Count<80) return null;
            var used=new bool[candidates.Count];
            var fitted=new List<(double Degrees,double Length)>();
            var sample=17;
            for(var iteration=0;iteration<10;iteration++)
            {
                List<int>? best=null;
                var best_length=0.0;
                for(var attempt=0;attempt<80;attempt++)
                {
                    // Fixed-seed linear congruential sequence, so the same page always gives the
                    // same RANSAC samples and the same result.
                    sample=unchecked(sample*1103515245+12345);
                    var first=(int)((uint)sample%(uint)candidates.Count);
                    sample=unchecked(sample*1103515245+12345);
                    var second=(int)((uint)sample%(uint)candidates.Count);
                    if(used[first]||used[second])continue;
                    var dx=candidates[second].X-candidates[first].X;
                    // The two sample points must be at least 40% of the width apart, and the slope
                    // is limited to 0.7, about 35 degrees.
                    if(Math.Abs(dx)<width*.4)continue;
                    var slope=(double)(candidates[second].Y-candidates[first].Y)/dx;
                    if(Math.Abs(slope)>.7)continue;
                    var inliers=new List<int>();
                    int minimum_x=int.MaxValue,maximum_x=int.MinValue;
                    var normal=Math.Sqrt(1+slope*slope);
                    foreach(var candidate in Enumerable.Range(0,candidates.Count))
                    {
                        if(used[candidate])continue;
                        var point=candidates[candidate];
                        // Perpendicular distance from the candidate line; points within 1.6 pixels
                        // are inliers.
                        if(Math.Abs(point.Y-candidates[first].Y-slope*(point.X-candidates[first].X))/normal>1.6)continue;
                        inliers.Add(candidate);
                        minimum_x=Math.Min(minimum_x,point.X);
                        maximum_x=Math.Max(maximum_x,point.X);
                    }
                    var length=maximum_x-minimum_x;
                    // A line needs at least 40 inliers spanning 45% of the width; among the
                    // sampled candidates the longest span wins.
                    if(inliers.Count>=40&&length>=width*.45&&(best==null||length>best_length)){best=inliers;best_length=length;}
                }
                if(best==null)break;
                var count=0.0;var sum_x=0.0;var sum_y=0.0;var sum_xx=0.0;var sum_xy=0.0;
                foreach(var item in best)
                {
                    // Inliers are marked used even if the fit is rejected below, so the next
                    // iteration looks for a different rule.
                    used[item]=true;
                    var point=candidates[item];
                    count++;sum_x+=point.X;sum_y+=point.Y;sum_xx+=(double)point.X*point.X;sum_xy+=(double)point.X*point.Y;
                }
                var det=count*sum_xx-sum_x*sum_x;
                if(det<1)continue;
                var fitted_slope=(count*sum_xy-sum_x*sum_y)/det;
                fitted.Add((Math.Atan(fitted_slope)*180/Math.PI,best_length));
            }
            if(fitted.Count<2)return null;
            var longest=fitted.Max(line=>line.Length);
            if(longest<width*.5)return null;
            // Only lines at least 80% as long as the longest are compared, and at least two of
            // them must agree within 0.25 degrees of their median.
            var long_lines=fitted.Where(line=>line.Length>=longest*.8).Select(line=>line.Degrees).OrderBy(degrees=>degrees).ToList();
            if(long_lines.Count<2)return null;
            var median=long_lines[long_lines.Count/2];
            var agreeing=long_lines.Where(degrees=>Math.Abs(degrees-median)<=.25).ToList();
            if(agreeing.Count<2)return null;
            // Negated because a line whose slope falls to the right in image coordinates needs the
            // opposite rotation to become level.
            var angle=-agreeing.Average();
            return Math.Abs(angle)<PixelDegrees?0:angle;
        }
        /// <summary>
        /// Handwriting can dip below an underline. Measure one ink point per word column against
        /// that word's robust bottom edge and fit the resulting line directly. Returns zero/null
        /// unless words agree; callers keep other evidence or add a remainder so the total holds.
        /// </summary>
        public static double? BaselineCorrection(bool[] ink,int width,int height,IReadOnlyList<TextWord> words)
        {
            if(width<32||height<32||ink.Length<width*height||words.Count<8) return null;
            var lines=new List<(double Center,double Baseline,double Length,double MiddleY,double MiddleHeight)>();
            foreach(var word in words)
            {
                if(word.Width<10||word.Height<8)continue;
                var baseline=WordBaseline(ink,width,height,word);
                if(baseline is null)continue;
                lines.Add((word.X+word.Width/2.0,baseline.Value,word.Width,word.Y+word.Height/2.0,word.Height));
            }
            if(lines.Count<8) return null;
            // Join only adjacent words already aligned by their middle lines; otherwise a letter's
            // projecting tail or descender could be appended to the next word on the row.
            var rows=new List<List<(double Center,double Baseline,double Length,double MiddleY,double MiddleHeight)>>();
            foreach(var line in lines.OrderBy(item=>item.MiddleY))
            {
                List<(double Center,double Baseline,double Length,double MiddleY,double MiddleHeight)>? row=null;
                foreach(var candidate in rows)
                {
                    var meanMiddle=candidate.Average(item=>item.MiddleY);
                    var meanHeight=candidate.Average(item=>item.MiddleHeight);
                    // A word joins the first row whose mean middle line is within 0.55 of that
                    // row's mean word height.
                    if(Math.Abs(line.MiddleY-meanMiddle)<=meanHeight*.55){row=candidate;break;}
                }
                if(row==null){row=new();rows.Add(row);}
                row.Add(line);
            }
            var baseline_angles=new List<double>();
            foreach(var row in rows)
            {
                // Rows with fewer than four words, or spanning less than 40% of the page width,
                // give a slope that is too short to trust.
                if(row.Count<4) continue;
                var left=row.Min(word=>word.Center-word.Length/2);
                var right=row.Max(word=>word.Center+word.Length/2);
                if(right-left<width*.4) continue;
                var total=0.0;var sx=0.0;var sy=0.0;var sxx=0.0;var sxy=0.0;
                foreach(var word in row)
                {
                    // Weighted by word width, so long words steer the baseline fit more than short
                    // fragments.
                    var weight=Math.Max(1,word.Length);
                    total+=weight;sx+=word.Center*weight;sy+=word.Baseline*weight;
                    sxx+=word.Center*word.Center*weight;sxy+=word.Center*word.Baseline*weight;
                }
                var det=total*sxx-sx*sx;
                if(det<1) continue;
                var slope=(total*sxy-sx*sy)/det;
                baseline_angles.Add(Math.Atan(slope)*180/Math.PI);
            }
            if(baseline_angles.Count<2) return null;
            baseline_angles.Sort();
            var median=baseline_angles[baseline_angles.Count/2];
            // At least two rows must lie within 0.35 degrees of the median row angle.
            var agreeing=baseline_angles.Where(degrees=>Math.Abs(degrees-median)<=.35).ToList();
            if(agreeing.Count<2) return null;
            var angle=-agreeing.Average();
            return Math.Abs(angle)<PixelDegrees?0:angle;
        }
        public static double AddSmallRemainder(double angle,double? remainder)
        {
            // Only remainders between 0.01 and 0.35 degrees are added, so this can only nudge an
            // angle that has already been settled.
            if(remainder is not double computed||Math.Abs(computed)<PixelDegrees||Math.Abs(computed)>.35) return angle;
            var combined=angle+computed;
            return Math.Abs(combined)<PixelDegrees?0:combined;
        }
        /// <summary>Estimates where one ink run's writing bottom runs, as a robust low fraction of its columns.</summary>
        static double? WordBaseline(bool[] ink,int width,int height,TextWord word)
        {
            var left=Math.Clamp(word.X,0,width-1);var right=Math.Clamp(word.X+word.Width,left+1,width);
            var top=Math.Clamp(word.Y,0,height-1);var bottom=Math.Clamp(word.Y+word.Height,top+1,height);
            var endpoints=new List<int>();
            // For each column, records the lowest ink row inside the word box; columns with no ink
            // add nothing.
            for(var x=left;x<right;x++)for(var y=bottom-1;y>=top;y--)if(ink[y*width+x]){endpoints.Add(y);break;}
            // Needs ink in at least a third of the columns, and at least four, before a bottom
            // edge is estimated.
            if(endpoints.Count<Math.Max(4,word.Width/3)) return null;
            endpoints.Sort();
            var index=Math.Max(3,(int)Math.Round(endpoints.Count*.75));index=Math.Min(index,endpoints.Count);
            // Takes the value at about 37.5% of the sorted bottoms, e.g. 20 bottoms gives index
            // 15, then 7; this is above the lowest descender tails.
            return endpoints[index/2];
        }
        static List<(int X,int Y)> ThinHorizontalPoints(bool[] ink,int width,int height)
        {
            var points=new List<(int,int)>();
            // On images wider than 1600 pixels, every other column is sampled to halve the work.
            var step=width>1600?2:1;
            for(var x=6;x<width-6;x+=step)
            {
                for(var y=4;y<height-4;y++)
                {
                    var index=y*width+x;
                    // A thin horizontal stroke point has ink 3 pixels to the left and right and no
                    // ink 2 rows above or below, so strokes of 3 pixels or more are excluded.
                    if(!ink[index]||ink[index-2*width]||ink[index+2*width]||!ink[index-3]||!ink[index+3])continue;
                    points.Add((x,y));
                }
            }
            return points;
        }
        /// <summary>
        /// Finds the actual dominant direction of ruled paper. This is the fallback for pages whose
        /// ruled lines are much better evidence than the few glyph pixels of the writing. It returns
        /// zero unless a clear peak exists. Measured by projecting rule pixels along 901 orientations
        /// in tenth-degree steps over ±45 degrees; horizontal and vertical families are scored separately.
        /// </summary>
        public static RuledAngle MeasureRules(bool[] ink,int width,int height)
        {
            if(width<8||height<8||ink.Length<width*height) return new(0,0);
            var (thin,map_width,map_height)=ThinRules(ink,width,height);
            var points=new List<(int X,int Y)>();
            for(var y=0;y<map_height;y++)
            {
                var row=y*map_width;
                for(var x=0;x<map_width;x++)if(thin[row+x])points.Add((x,y));
            }
            if(points.Count<24)return new(0,0);
            const int bins=901;
            var horizontal_scores=new double[bins];var vertical_scores=new double[bins];
            for(var i=0;i<bins;i++)
            {
                // Bin 450 is zero degrees; bins run from -45.0 to +45.0 degrees in steps of 0.1.
                var degrees=(i-bins/2)/10.0;
                (horizontal_scores[i],vertical_scores[i])=RuleScores(points,map_width,map_height,degrees);
            }
            var horizontal=Refine(Pick(horizontal_scores),points,map_width,map_height,true);
            var vertical=Refine(Pick(vertical_scores),points,map_width,map_height,false);
            var stable=CombineRules(horizontal,vertical);
            // A long fitted pen rule within 1.5 degrees of the projected estimate replaces it and
            // gets confidence of at least 0.55.
            if(LongRuleCorrection(ink,width,height) is {} long_rule_angle&&Math.Abs(long_rule_angle-stable.Degrees)<=1.5)
                return Snap(long_rule_angle,Math.Max(stable.Confidence,.55));
            return stable;
        }
        public static double? LineSlopeDegrees(IReadOnlyList<(double X,double Y,double Weight)> words)
        {
            if(words.Count<3)return null;
            double total=0,sx=0,sy=0,sxx=0,sxy=0;
            foreach(var word in words){var weight=Math.Max(1,word.Weight);total+=weight;sx+=word.X*weight;sy+=word.Y*weight;sxx+=word.X*word.X*weight;sxy+=word.X*word.Y*weight;}
            var det=total*sxx-sx*sx;
            if(det<1)return null;
            var slope=(total*sxy-sx*sy)/det;
            var angle=Math.Atan(slope)*180/Math.PI;
            // Fitted slopes steeper than 20 degrees are rejected as not describing a text line.
            return Math.Abs(angle)<=20?angle:null;
        }

        public static double? CombineBaselines(IReadOnlyList<(double Degrees,double Weight)> lines)
        {
            if(lines.Count==0)return null;
            // Lines more than 1.5 degrees from the median are left out of the weighted mean.
            var median=lines.Select(line=>line.Degrees).OrderBy(value=>value).ElementAt(lines.Count/2);
            double total=0,sum=0;
            foreach(var line in lines){if(Math.Abs(line.Degrees-median)>1.5)continue;var weight=Math.Max(1,line.Weight);total+=weight;sum+=line.Degrees*weight;}
            if(total<=0)return null;
            var result=-(sum/total);
            return Math.Abs(result)<PixelDegrees?0:result;
        }

        public static double Merge(double textDegrees,RuledAngle ruled)
        {
            if(ruled.Confidence<.18||Math.Abs(ruled.Degrees)>MaxFineDegrees)return textDegrees;
            var difference=Math.Abs(ruled.Degrees-textDegrees);
            // Ruled lines replace text when they agree within 2.5 degrees, or when the text reads
            // almost level but the rules show a real tilt above one degree.
            if(difference<=2.5||(Math.Abs(textDegrees)<=.8&&Math.Abs(ruled.Degrees)>1))return ruled.Degrees;
            var same_direction=textDegrees*ruled.Degrees>0;
            // Also takes the ruled angle when it leans the same way as the text, is at least 1.5
            // degrees steeper, is confidently measured and differs by no more than 8 degrees.
            if(same_direction&&Math.Abs(textDegrees)+1.5<Math.Abs(ruled.Degrees)&&ruled.Confidence>=.4&&difference<=8)return ruled.Degrees;
            return textDegrees;
        }

        /// <summary>Finds the dominant stroke axis. After the 90-degree pass, ±45 is the fine limit.</summary>
        public static (int Quarter,double Degrees) SuggestOrientation(bool[] ink,int width,int height)
        {
            // Text baselines are normally more robust than stroke angle for acute handwriting.
            // Only accept the glyph estimator when it has verified at least two similar slopes;
            // otherwise fall back to the ink projection below.
            if(TryTextCorrection(ink,width,height) is {} text_correction)
                return PageRotation.Split(text_correction);

            var original=BestAngle(ink,width,height);
            var quarter=0;
            var angle=original.Degrees;var score=original.Score;
            for(var q=1;q<4;q++)
            {
                var turned=RotateQuarter(ink,width,height,q);
                var candidate=BestAngle(turned.Ink,turned.Width,turned.Height);
                if(candidate.Score>score){score=candidate.Score;quarter=q;angle=candidate.Degrees;}
            }
            // A near tie must not trigger a 90-degree page swap.
            if(quarter!=0&&original.Score>0&&score<original.Score*1.25){quarter=0;angle=original.Degrees;}
            if(Math.Abs(angle)<PixelDegrees) angle=0;
            return(quarter,angle);
        }

        /// <summary>
        /// Estimates the residual lean of ordinary text after any 90-degree turn has been applied.
        /// Projection-maximisation is deliberately fast but is a poor measure for tiny handwriting:
        /// the same letters aliased on a grid can look most vertically aligned at half a degree.
        /// Glyph baselines are a better signal. Local adjacent glyph slopes vote towards 90 degrees,
        /// so letter direction and crossed double lines do not bias the page tilt. Repeated letters
        /// along a line then provide a stable robust slope. Only genuinely familiar ±45 readings
        /// are trusted; return null for the projection fallback.
        /// </summary>
        static double? TryTextCorrection(bool[] ink,int width,int height)
        {
            var glyphs=ReadGlyphs(ink,width,height);
            if(glyphs.Count<8)return null;
            var votes=new List<double>();
            const double siblingRange=14.0;
            for(var i=0;i<glyphs.Count;i++)
            {
                var a=glyphs[i];
                var nearest=double.MaxValue;var slope=0.0;var found=false;
                for(var j=0;j<glyphs.Count;j++)
                {
                    if(i==j)continue;
                    var b=glyphs[j];
                    // Skip descenders and marks from adjacent lines.
                    var averageHeight=(a.Height+b.Height)/2.0;
                    if(averageHeight<1)continue;
                    var heightDifference=Math.Abs(a.Height-b.Height)/averageHeight;
                    // Rejects pairs whose heights differ by more than 65% of their mean, e.g.
                    // heights 10 and 20 differ by about 0.67.
                    if(heightDifference>.65)continue;
                    var dx=b.X-a.X;var dy=b.Y-a.Y;
                    var distance=Math.Sqrt(dx*dx+dy*dy);
                    // Only the nearest qualifying neighbour counts, at 0.8 to 14 average glyph
                    // heights; nearer blobs are parts of one letter, farther ones belong to other
                    // words or lines.
                    if(distance<averageHeight*.8||distance>averageHeight*siblingRange||distance>=nearest)continue;
                    nearest=distance;
                    slope=NormalizeLine(Math.Atan2(dy,dx)*180/Math.PI);
                    found=true;
                }
                if(found)votes.Add(slope);
            }
            if(votes.Count<6)return null;
            var sin=0.0;var cos=0.0;
            foreach(var vote in votes)
            {
                // Doubling each angle makes opposite directions equal, so a vote of 89 and one of
                // -89 reinforce each other rather than cancelling.
                var radians=vote*2*Math.PI/180;
                sin+=Math.Sin(radians);cos+=Math.Cos(radians);
            }
            // The mean resultant length lies in [0,1]; below 0.45 the neighbour slopes are too
            // scattered to trust, and null hands over to the projection fallback.
            var resultant=Math.Sqrt(sin*sin+cos*cos)/votes.Count;
            if(resultant<.45)return null;
            // Halving undoes the doubling and returns the mean line direction in (-90,90].
            var writingLine=.5*Math.Atan2(sin,cos)*180/Math.PI;
            // The residual glyph slopes are the residual of the applied rotation.
            var found_angle=-writingLine-ResidualSlope(glyphs,width,height,-writingLine);
            return Math.Abs(found_angle)<PixelDegrees?0:found_angle;
        }
        /// <summary>
        /// Measures the dominant residual slope of text bands that remain after coarse alignment.
        /// Glyph centres are grouped into bands using the median glyph height, and each band's
        /// least-squares slope is averaged, weighted by its glyph count.
        /// </summary>
        static double ResidualSlope(List<Glyph> glyphs,int width,int height,double degreesClockwise)
        {
            var centerX=width/2.0;var centerY=height/2.0;
            var turned=glyphs.Select(glyph=>Turn(glyph.X,glyph.Y,degreesClockwise,centerX,centerY)).OrderBy(point=>point.Y).ToList();
            // Grid aliasing after a few degrees can split text bands in half; 0.75 x a typical
            // letter height comfortably separates lines while staying inside one line's inter-letter spacing.
            var representative=glyphs.OrderBy(glyph=>glyph.Height).ElementAt(glyphs.Count/2).Height;
            var gap=Math.Max(3,representative*.75);
            var groups=new List<List<(double X,double Y)>>();
            foreach(var point in turned)
            {
                // Points arrive sorted by turned Y; a new band starts when the vertical jump from
                // the previous point exceeds the gap.
                if(groups.Count==0||point.Y-groups[^1][^1].Y>gap)groups.Add(new());
                groups[^1].Add(point);
            }
            double weightSum=0,sum=0;
            foreach(var group in groups)
            {
                if(group.Count<4)continue;
                var meanX=group.Average(point=>point.X);var meanY=group.Average(point=>point.Y);
                double varianceX=0,covariance=0;
                foreach(var point in group){var dx=point.X-meanX;varianceX+=dx*dx;covariance+=dx*(point.Y-meanY);}
                // Bands spread less than 2 pixels across in X give an unstable slope and are
                // skipped.
                if(varianceX<4)continue;
                var residual=Math.Atan(covariance/varianceX)*180/Math.PI;
                sum+=residual*group.Count;weightSum+=group.Count;
            }
            // Returns zero when fewer than four glyphs fall in usable bands.
            return weightSum<4?0:sum/weightSum;
        }
        /// <summary>
        /// Flood-fills 4-connected ink blobs and keeps those sized like glyphs that do not touch
        /// the page edge, with their centre and bounding size.
        /// </summary>
        static List<Glyph> ReadGlyphs(bool[] ink,int width,int height)
        {
            var seen=new bool[ink.Length];var result=new List<Glyph>();
            var stack=new Stack<int>();
            for(var start=0;start<ink.Length;start++)
            {
                if(!ink[start]||seen[start])continue;
                seen[start]=true;stack.Push(start);
                var size=0;long sumX=0,sumY=0;
                var minX=width;var minY=height;var maxX=0;var maxY=0;var touchesEdge=false;
                while(stack.Count>0)
                {
                    var index=stack.Pop();
                    var x=index%width;var y=index/width;
                    size++;sumX+=x;sumY+=y;
                    if(x<minX)minX=x;if(y<minY)minY=y;
                    if(x>maxX)maxX=x;if(y>maxY)maxY=y;
                    // A blob touching the image border may be cut off, so its centre and size are
                    // not used.
                    touchesEdge|=x==0||y==0||x==width-1||y==height-1;
                    Push(x-1,y);Push(x+1,y);Push(x,y-1);Push(x,y+1);
                }
                var blobWidth=maxX-minX+1;var blobHeight=maxY-minY+1;
                // Keeps blobs of at least 6 pixels and 2x3 size, no taller than 14% of the page or
                // wider than 22%, with an aspect ratio of at most 6; longer blobs are rule or
                // stroke fragments rather than letters.
                if(!touchesEdge&&size>=6&&blobWidth>=2&&blobHeight>=3
                    &&blobHeight<=height*.14&&blobWidth<=width*.22
                    &&Math.Max(blobWidth,blobHeight)/(double)Math.Max(1,Math.Min(blobWidth,blobHeight))<=6) result.Add(new((double)sumX/size,(double)sumY/size,blobWidth,blobHeight));
                void Push(int x,int y)
                {
                    if(x<0||y<0||x>=width||y>=height)return;
                    var index=y*width+x;
                    if(seen[index]||!ink[index])return;
                    seen[index]=true;stack.Push(index);
                }
            }
            return result;
        }
        readonly record struct Glyph(double X,double Y,int Width,int Height);
        readonly record struct AxisPeak(double Degrees,double Score,double Confidence);

        /// <summary>A confident line family and its ruling confidence.</summary>
        public readonly record struct RuledAngle(double Degrees,double Confidence);

        /// <summary>A word's bounding box in page pixels.</summary>
        public readonly record struct TextWord(int X,int Y,int Width,int Height);
        static double NormalizeLine(double degrees)
        {
            while(degrees>90)degrees-=180;
            while(degrees<=-90)degrees+=180;
            return degrees;
        }
        static (double X,double Y) Turn(double x,double y,double degreesClockwise,double centerX,double centerY)
        {
            var angle=degreesClockwise*Math.PI/180;
            var cos=Math.Cos(angle);var sin=Math.Sin(angle);
            var shifted_x=x-centerX;var shifted_y=y-centerY;
            return(centerX+shifted_x*cos-shifted_y*sin,centerY+shifted_x*sin+shifted_y*cos);
        }

        static (double Degrees,double Score) BestAngle(bool[] ink,int width,int height)
        {
            if(width<4||height<4) return (0,0);
            var best=0.0;var best_score=double.MinValue;
            // Quarter-degree steps over ±45 degrees; ties prefer the smaller angle.
            for(var raw=-180;raw<=180;raw++)
            {
                var degrees=raw/4.0;
                var score=ProjectionVariance(ink,width,height,degrees);
                // On equal scores the angle nearer zero wins, so a page with no clear signal stays
                // unrotated.
                if(score>best_score||(score==best_score&&Math.Abs(degrees)<Math.Abs(best))){best_score=score;best=degrees;}
            }
            return(best,best_score);
        }
        static (bool[] Ink,int Width,int Height)RotateQuarter(bool[] ink,int width,int height,int turns)
        {
            // Masking with 3 maps negative turns too, e.g. -1 becomes 3.
            turns&=3;if(turns==0)return(ink,width,height);
            var outWidth=turns%2==0?width:height;var outHeight=turns%2==0?height:width;
            var result=new bool[outWidth*outHeight];
            for(var y=0;y<height;y++)for(var x=0;x<width;x++)if(ink[y*width+x])
            {
                var (u,v)=turns switch{
                    1=>(height-1-y,x),2=>(width-1-x,height-1-y),_=>(y,width-1-x)};
                result[v*outWidth+u]=true;
            }
            return(result,outWidth,outHeight);
        }
        static (double X,double Y)MapRaw(double x,double y,int width,int height,double degreesClockwise)
        {
            var angle=degreesClockwise*Math.PI/180;
            var cos=Math.Cos(angle);
            var sin=Math.Sin(angle);
            var middle_x=width/2.0;
            var middle_y=height/2.0;
            var shifted_x=x-middle_x;
            var shifted_y=y-middle_y;
            return(middle_x+shifted_x*cos-shifted_y*sin,middle_y+shifted_x*sin+shifted_y*cos);
        }
        static (double X,double Y) Origin(int width,int height,double degreesClockwise)
        {
            var points=new[]{MapRaw(0,0,width,height,degreesClockwise),MapRaw(width,0,width,height,degreesClockwise),MapRaw(0,height,width,height,degreesClockwise),MapRaw(width,height,width,height,degreesClockwise)};
            return(points.Min(point=>point.X),points.Min(point=>point.Y));
        }
        static double ProjectionVariance(bool[] ink,int width,int height,double degreesClockwise)
        {
            var horizontal=new int[2*(height+width)+4];
            var pad=width+2;
            double total=0;
            for(var y=0;y<height;y++)
            {
                for(var x=0;x<width;x++)
                {
                    if(!ink[y*width+x])continue;
                    var point=MapRaw(x,y,width,height,degreesClockwise);
                    var bin=pad+(int)Math.Round(point.Y);
                    if(bin<0||bin>=horizontal.Length)continue;
                    horizontal[bin]++;total++;
                }
            }
            if(total==0) return 0;
            // The mean spans every bin, padding included, so scores compare fairly only between
            // angles on the same image size.
            var mean=total/horizontal.Length;
            var variance=0.0;
            for(var i=0;i<horizontal.Length;i++)
            {
                // Spreads rotated rows into bins offset by width+2, so negative rotated y values
                // still land; sharply aligned text gives tall peaks and therefore a high variance
                // of the bin counts.
                var delta=horizontal[i]-mean;variance+=delta*delta;
            }
            return variance;
        }
        static (bool[] Ink,int Width,int Height) ThinRules(bool[] ink,int width,int height)
        {
            // Block size keeps the longer side near 480 cells, e.g. a 2000-pixel side gives a step
            // of 5 and a 400-cell map.
            var step=Math.Max(1,(int)Math.Ceiling(Math.Max(width,height)/480.0));
            var mapWidth=Math.Max(1,width/step);var mapHeight=Math.Max(1,height/step);
            var thin=new bool[mapWidth*mapHeight];
            for(var y=0;y<mapHeight;y++)for(var x=0;x<mapWidth;x++)
            {
                var filled=false;var limitY=Math.Min(height,(y+1)*step);var limitX=Math.Min(width,(x+1)*step);
                for(var yy=y*step;yy<limitY&&!filled;yy++)
                {
                    var row=yy*width;for(var xx=x*step;xx<limitX;xx++)if(ink[row+xx]){filled=true;break;}
                }
                thin[y*mapWidth+x]=filled;
            }
            // Summed-area table of the block map for the dense-fill test below.
            var integralStride=mapWidth+1;
            var integral=new int[integralStride*(mapHeight+1)];
            for(var y=0;y<mapHeight;y++)
            {
                var rowSum=0;var row=y*mapWidth;
                for(var x=0;x<mapWidth;x++)
                {
                    rowSum+=thin[row+x]?1:0;
                    integral[(y+1)*integralStride+x+1]=integral[y*integralStride+x+1]+rowSum;
                }
            }
            // ── Perimeter frame ──────────────────────────────────────────────────────
            // A real page edge and a fold/bind seam both produce near-unbroken lines that
            // swamp the rule histogram, but they sit at the paper border. Clearing the border
            // strip before any peak-picking lets the remaining interior rules decide cleanly.
            // Blocks inside a mostly filled 9x9 neighbourhood are dark fills, not rules.
            var strip=Math.Max(2,Math.Min(mapWidth,mapHeight)/40);
            for(var y=0;y<mapHeight;y++)for(var x=0;x<mapWidth;x++)
            {
                var index=y*mapWidth+x;if(!thin[index])continue;
                if(x<strip||y<strip||x>=mapWidth-strip||y>=mapHeight-strip){thin[index]=false;continue;}
                const int basis=4;var x1=Math.Max(0,x-basis);var y1=Math.Max(0,y-basis);var x2=Math.Min(mapWidth-1,x+basis);var y2=Math.Min(mapHeight-1,y+basis);
                var dense=(x2-x1+1)*(y2-y1+1);
                // Clears a cell when at least 72% of its neighbourhood of up to 9x9 cells is
                // filled, using four lookups in the summed-area table.
                if((double)(integral[(y2+1)*integralStride+x2+1]-integral[(y2+1)*integralStride+x1]-integral[y1*integralStride+x2+1]+integral[y1*integralStride+x1])/dense>=.72) thin[index]=false;
            }
            return(thin,mapWidth,mapHeight);
        }
        static (double Horizontal,double Vertical) RuleScores(List<(int X,int Y)> points,int width,int height,double degreesClockwise)
        {
            var length=2*(height+width)+8;var horizontal=new int[length];var vertical=new int[length];
            var xOffset=width+4;var yOffset=height+4;
            foreach(var (x,y) in points){var point=MapRaw(x,y,width,height,degreesClockwise);var hBin=xOffset+(int)Math.Round(point.Y);var vBin=yOffset+(int)Math.Round(point.X);if((uint)hBin<(uint)length)horizontal[hBin]++;if((uint)vBin<(uint)length)vertical[vBin]++;}
            // A real ruled page has continuous grid lines. Paper creases, doorway/window frames
            // and inked borders are comparatively rare at the same settings, so a minimum count
            // along the line prevents those from electing an arbitrary line.
            var horizontalRequired=Math.Max(12,(int)Math.Round(width*.34));var verticalRequired=Math.Max(12,(int)Math.Round(height*.28));
            return(DensestBand(horizontal,horizontalRequired),DensestBand(vertical,verticalRequired));
        }
        static double DensestBand(int[] count,int minCount)
        {
            var best=0;
            for(var i=1;i<count.Length-1;i++)
            {
                // Three adjacent bins are summed so that a line split by rounding across
                // neighbouring bins still counts as one.
                var band=count[i-1]+count[i]+count[i+1];
                if(band>best)best=band;
            }
            return best>=minCount?best:0;
        }
        // Confidence is the peak's lead over the median score.
        static AxisPeak Pick(double[] scores)
        {
            var bestBin=0;
            for(var i=1;i<scores.Length;i++)if(scores[i]>scores[bestBin])bestBin=i;
            var peak=scores[bestBin];if(peak<=0)return new(0,0,0);
            var middle=(double[])scores.Clone();Array.Sort(middle);var median=middle[middle.Length/2];
            var degrees=(bestBin-scores.Length/2)/10.0;
            // Confidence is (peak - median) / peak, so a flat histogram gives about zero and a
            // single sharp line gives close to 1.
            return new AxisPeak(Math.Abs(degrees)<PixelDegrees?0:degrees,peak,Math.Clamp((peak-median)/peak,0,1));
        }

        static AxisPeak Refine(AxisPeak peak,List<(int X,int Y)> points,int width,int height,bool horizontal)
        {
            if(peak.Score<=0)return peak;
            var bestDegrees=peak.Degrees;var bestScore=peak.Score;
            // Searches ±0.2 degrees around the coarse peak in 0.005 degree steps.
            for(var step=-40;step<=40;step++)
            {
                var degrees=peak.Degrees+step*.005;if(degrees<-MaxFineDegrees||degrees>MaxFineDegrees)continue;
                var scores=RuleScores(points,width,height,degrees);var score=horizontal?scores.Horizontal:scores.Vertical;
                if(score>bestScore||(score==bestScore&&Math.Abs(degrees)<Math.Abs(bestDegrees))){bestScore=score;bestDegrees=degrees;}
            }
            if(Math.Abs(bestDegrees)<PixelDegrees)bestDegrees=0;
            return peak with{Degrees=bestDegrees,Score=bestScore};
        }

        /// <summary>
        /// Combines the two families of ruling lines. Opposing axes that agree are more stable than
        /// refining only one axis, and their average cancels small thresholding/rendering bias.
        /// A lone axis is kept because real notes may only have horizontal OR vertical rules.
        /// </summary>
        static RuledAngle CombineRules(AxisPeak horizontal,AxisPeak vertical)
        {
            var hasHorizontal=horizontal.Confidence>=.18&&horizontal.Score>0;
            var hasVertical=vertical.Confidence>=.18&&vertical.Score>0;
            // Both families must be confident and agree within half a degree before they are
            // averaged.
            if(hasHorizontal&&hasVertical&&Math.Abs(horizontal.Degrees-vertical.Degrees)<=.5)
            {
                var weight=horizontal.Score+vertical.Score;
                // Weighted average keeps the weaker family's angular bias from dominating.
                var degrees=(horizontal.Degrees*horizontal.Score+vertical.Degrees*vertical.Score)/weight;
                // Agreeing families get 0.1 more than their average confidence, capped at 1.
                var confidence=Math.Min(1,(horizontal.Confidence+vertical.Confidence)/2+.1);
                return Snap(degrees,confidence);
            }
            var best=horizontal.Score>=vertical.Score?horizontal:vertical;
            if(best.Confidence<.18||best.Score<=0)return new(0,0);
            // A single family keeps 85% of its own confidence.
            return Snap(best.Degrees,best.Confidence*.85);
        }

        static RuledAngle Snap(double degrees,double confidence)
        {
            if(Math.Abs(degrees)<PixelDegrees)degrees=0;
            return new(degrees,confidence);
        }
    }
}
