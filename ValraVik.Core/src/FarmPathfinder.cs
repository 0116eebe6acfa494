using System;
using System.Collections.Generic;

namespace ValraVik.Core
{
    internal sealed class HelperPath
    {
        internal Vec2 Target;
        internal Vec2 ExpectedPosition;
        internal int Next;
        internal int Version;
        internal double Age;
        internal bool Valid;
        internal bool Blocked;
        internal readonly List<Vec2> Points=new List<Vec2>(8);
    }

    /// <summary>A* path planner over half-unit nodes.</summary>
    internal sealed class FarmPathPlanner
    {
        /// <summary>
        /// Nodes sit every half unit, offset by one step: node column x lies at x*0.5-0.5. A
        /// planner 4 cells wide has 9 columns, from -0.5 to 3.5.
        /// </summary>
        const float Spacing=.5f;
        const float BoundaryTolerance=.0001f;
        readonly int width,height;
        readonly List<Vec2> reverse;
        readonly List<GroundObstacle> obstacles=new List<GroundObstacle>();
        readonly bool[] blocked;
        /// <summary>
        /// seen and closed hold the generation that last touched a node, so a new search needs no
        /// array reset.
        /// </summary>
        readonly int[] seen;
        readonly int[] closed;
        readonly int[] component;
        readonly byte[] edges;
        readonly double[] cost;
        readonly double[] score;
        readonly double[] speed;
        readonly double[] reverseTime;
        readonly int[] parent;
        readonly int[] heap;
        readonly int[] heapPosition;
        int heapCount;
        int generation;
        /// <summary>
        /// Never below 1. Dividing distance by it keeps the A* estimate at or under the true
        /// walking time.
        /// </summary>
        double highestSpeed=1;
        internal int SearchCount {get; private set;}
        internal long ExpandedCount {get; private set;}
        /// <summary>
        /// Directions 0-3 are orthogonal and 4-7 diagonal. Bit d of edges[i] marks an open step in
        /// direction d.
        /// </summary>
        static readonly int[] Dx={0,1,0,-1,1,1,-1,-1};
        static readonly int[] Dy={-1,0,1,0,-1,1,1,-1};
        internal FarmPathPlanner(int cellsWide,int cellsHigh)
        {
            width=cellsWide*2+1;height=cellsHigh*2+1;
            int count=width*height;
            blocked=new bool[count];closed=new int[count];seen=new int[count];component=new int[count];edges=new byte[count];
            cost=new double[count];score=new double[count];speed=new double[count];
            for(int i=0;i<count;i++)speed[i]=1;
            // One slot more than the node count, because the reversed path holds the goal plus up
            // to every node.
            reverseTime=new double[count+1];
            reverse=new List<Vec2>(count+1);
            // heap also serves as the breadth-first queue in SetObstacles.
            parent=new int[count];heap=new int[count];heapPosition=new int[count];
        }

        internal void SetSpeeds(BuildingSystem buildings)
        {
            highestSpeed=1;
            for(int i=0;i<speed.Length;i++)
            {
                speed[i]=buildings.SpeedAt(Point(i));
                highestSpeed=Math.Max(highestSpeed,speed[i]);
            }
        }
        double SpeedAt(Vec2 p)
        {
            int x=(int)Math.Floor(p.X+.5),y=(int)Math.Floor(p.Y+.5);
            // Rounds p to the nearest whole coordinate and reads the node at column 2x, row 2y.
            // Outside the cellsWide by cellsHigh area the speed is 1. Example: p=(2.4,0.6) reads
            // column 4, row 2.
            return x<0||y<0||x>=(width-1)/2||y>=(height-1)/2?1:speed[(y*2)*width+x*2];
        }
        double WalkingTime(Vec2 a,Vec2 b)
        {
            float distance=Vec2.Distance(a,b);
            // Samples the midpoints of quarter-unit pieces, so a 1-unit walk takes 4 samples. Zero
            // distance gives no samples and zero time.
            int samples=(int)Math.Ceiling(distance/(Spacing*.5));
            double time=0;
            for(int i=0;i<samples;i++)
                time+=distance/samples/SpeedAt(a+(b-a)*((i+.5f)/samples));
            return time;
        }

        internal void SetObstacles(List<GroundObstacle> values)
        {
            obstacles.Clear();obstacles.AddRange(values);
            for(int i=0;i<blocked.Length;i++)
                blocked[i]=Inside(Point(i));
            for(int i=0;i<edges.Length;i++)
            {
                edges[i]=0;
                if(blocked[i])continue;
                int x=i%width,y=i/width;
                for(int d=0;d<Dx.Length;d++)
                {
                    int nx=x+Dx[d],ny=y+Dy[d];
                    if(nx<0||ny<0||nx>=width||ny>=height||blocked[ny*width+nx])continue;
                    // A diagonal step also needs both orthogonal neighbours open, so routes never
                    // cut an obstacle's corner.
                    if(Dx[d]!=0&&Dy[d]!=0&&(blocked[y*width+nx]||blocked[ny*width+x]))continue;
                    if(Clear(Point(i),Point(ny*width+nx)))edges[i]|=(byte)(1<<d);
                }
            }
            // Labels connected open nodes from 1 upward, while blocked nodes keep 0. Plan uses
            // these labels to reject unreachable goals without searching.
            Array.Clear(component,0,component.Length);
            int next=0;
            for(int start=0;start<component.Length;start++)
            {
                if(blocked[start]||component[start]!=0)continue;
                next++;int read=0,write=0;heap[write++]=start;component[start]=next;
                while(read<write)
                {
                    int current=heap[read++];
                    for(int d=0;d<Dx.Length;d++)if((edges[current]&(1<<d))!=0)
                    {
                        int neighbor=current+Dy[d]*width+Dx[d];
                        if(component[neighbor]!=0)continue;
                        component[neighbor]=next;heap[write++]=neighbor;
                    }
                }
            }
        }
        static bool Contains(GroundObstacle o,Vec2 p)
        {
            return p.X>=o.MinX&&p.X<=o.MaxX&&p.Y>=o.MinY&&p.Y<=o.MaxY;
        }
        bool Inside(Vec2 p)
        {
            foreach(var o in obstacles)if(Contains(o,p))return true;
            return false;
        }
        static bool StrictlyInside(GroundObstacle o,Vec2 p)
        {
            const float Tolerance=FarmPathPlanner.BoundaryTolerance;
            return p.X>o.MinX+Tolerance&&p.X<o.MaxX-Tolerance&&
                p.Y>o.MinY+Tolerance&&p.Y<o.MaxY-Tolerance;
        }
        /// <summary>
        /// Returns true with point unchanged when it lies outside every obstacle, and false when it
        /// lies deeper than the tolerance inside one. For a point on an edge, it tries one step in
        /// each of eight directions to find an outside spot, doubling the step while none is: on
        /// an edge two obstacles share, a short step lands inside the other one.
        /// </summary>
        internal bool OutdoorBoundary(Vec2 point,out Vec2 outdoor)
        {
            outdoor=point;
            if(!Inside(point))return true;
            foreach(var obstacle in obstacles)if(StrictlyInside(obstacle,point))
                return false;
            for(float step=BoundaryTolerance*2;step<(width+height)*Spacing;step*=2)for(int d=0;d<Dx.Length;d++)
            {
                Vec2 candidate=point+new Vec2(Dx[d]*step,Dy[d]*step);
                if(!Inside(candidate)){outdoor=candidate;return true;}
            }
            return false;
        }
        internal bool Front(Vec2 p,out Vec2 entry)
        {
            entry=p;
            int start=-1;
            for(int i=0;i<obstacles.Count;i++)if(StrictlyInside(obstacles[i],p)){start=i;break;}
            if(start<0)return false;
            GroundObstacle origin=obstacles[start];
            // x is clamped into the obstacle. y then moves toward smaller Y, to the MinY of every
            // obstacle covering column x between y and p.Y. Each pass can clear one more stacked
            // obstacle, so there are at most obstacles.Count passes.
            float x=Math.Max(origin.MinX,Math.Min(origin.MaxX,p.X));float y=p.Y;
            for(int iteration=0;iteration<obstacles.Count;iteration++)
            {
                float previous=y;
                foreach(var o in obstacles)if(x>=o.MinX&&x<=o.MaxX&&o.MaxY>=y&&o.MinY<=p.Y)
                    y=Math.Min(y,o.MinY);
                if(y==previous)break;
            }
            entry=new Vec2(x,y-.02f);return true;
        }
        Vec2 Point(int index) {int x=index%width,y=index/width;return new Vec2(x*Spacing-Spacing,y*Spacing-Spacing);}
        bool InBounds(Vec2 p) {return p.X>=-Spacing&&p.Y>=-Spacing&&p.X<=(width-1)*Spacing-Spacing&&p.Y<=(height-1)*Spacing-Spacing;}
        static bool Slab(float origin,float delta,float min,float max,ref float enter,ref float leave)
        {
            // A zero delta means the segment runs parallel to the slab, so only the origin
            // coordinate decides.
            if(delta==0)return origin>=min&&origin<=max;
            float a=(min-origin)/delta,b=(max-origin)/delta;if(a>b){var t=a;a=b;b=t;}
            enter=Math.Max(enter,a);leave=Math.Min(leave,b);
            return enter<=leave;
        }
        internal static bool Intersects(Vec2 a,Vec2 b,float minX,float minY,float maxX,float maxY)
        {
            // enter and leave are segment parameters within [0,1]. Touching a box edge counts as a
            // hit.
            float enter=0,leave=1;
            return Slab(a.X,b.X-a.X,minX,maxX,ref enter,ref leave)&&Slab(a.Y,b.Y-a.Y,minY,maxY,ref enter,ref leave);
        }
        bool Clear(Vec2 a,Vec2 b)
        {
            foreach(var o in obstacles)
            {
                float enter=0,leave=1;
                if(Slab(a.X,b.X-a.X,o.MinX,o.MaxX,ref enter,ref leave)&&Slab(a.Y,b.Y-a.Y,o.MinY,o.MaxY,ref enter,ref leave))return false;
            }
            return true;
        }
        int Nearest(Vec2 p)
        {
            int best=-1;float bestDistance=float.MaxValue;
            // The home node is p rounded to the nearest node and clamped into the grid. Math.Round
            // sends halves to even, so on exact midpoints the equidistant nodes one row or column
            // lower are also checked, and the lowest index wins.
            int colMax=Math.Max(0,Math.Min(width-1,(int)Math.Round((p.X+Spacing)/Spacing)));
            int rowMax=Math.Max(0,Math.Min(height-1,(int)Math.Round((p.Y+Spacing)/Spacing)));
            int homeIndex=rowMax*width+colMax;
            if(!blocked[homeIndex]&&Clear(p,Point(homeIndex)))
            {
                best=homeIndex;Vec2 delta=Point(homeIndex)-p;
                bestDistance=delta.X*delta.X+delta.Y*delta.Y;
                for(int row=Math.Max(0,rowMax-1);row<=rowMax;row++)
                    for(int col=Math.Max(0,colMax-1);col<=colMax;col++)
                    {
                        int i=row*width+col;
                        Vec2 deltaI=Point(i)-p;
                        float d=deltaI.X*deltaI.X+deltaI.Y*deltaI.Y;
                        if(!blocked[i]&&i<best&&d==bestDistance&&Clear(p,Point(i)))best=i;
                    }
                return best;
            }
            // The fallback scan takes the nearest open node with a clear line from p, breaking
            // ties by the lowest index. It returns -1 when none is visible.
            for(int i=0;i<blocked.Length;i++)
            {
                if(blocked[i])continue;Vec2 d=Point(i)-p;float distance=d.X*d.X+d.Y*d.Y;
                if(distance<bestDistance||(distance==bestDistance&&i<best))
                    if(Clear(p,Point(i))){best=i;bestDistance=distance;}
            }
            return best;
        }

        internal bool Plan(Vec2 start,Vec2 goal,List<Vec2> result)
        {
            // With no faster ground, a clear straight line is already the best route. result is
            // only appended to and never includes start.
            if(highestSpeed==1&&InBounds(start)&&InBounds(goal)&&Clear(start,goal))
            {result.Add(goal);return true;}
            SearchCount++;
            if(!InBounds(start)||!InBounds(goal))return false;
            int s=Nearest(start),g=Nearest(goal);
            if(s<0||g<0||component[s]!=component[g])return false;
            heapCount=0;
            // Stamps are reset only when the counter would wrap. Restarting at 1 keeps 0, the
            // initial array value, meaning untouched.
            if(++generation==int.MaxValue){Array.Clear(seen,0,seen.Length);Array.Clear(closed,0,closed.Length);generation=1;}
            Touch(s);cost[s]=0;score[s]=Vec2.Distance(Point(s),Point(g))/highestSpeed;Push(s);
            while(heapCount>0)
            {
                int d=Pop();ExpandedCount++;
                if(d==g)
                {
                    reverse.Clear();reverse.Add(goal);
                    double goalTime=highestSpeed==1?0:WalkingTime(Point(g),goal);
                    reverseTime[0]=0;
                    // reverse[0] is the goal, followed by the nodes from g back to s.
                    // reverseTime[k] is the grid time left from reverse[k] to the goal, including
                    // the final walk from g.
                    for(int i=g;i>=0;i=parent[i]){reverseTime[reverse.Count]=cost[g]-cost[i]+goalTime;reverse.Add(Point(i));}
                    double remaining=cost[g]+goalTime+(highestSpeed==1?0:WalkingTime(start,Point(s)));
                    // With varied speeds, a straight line wins when it is at most 3% slower than
                    // the grid route.
                    if(highestSpeed!=1&&Clear(start,goal)&&WalkingTime(start,goal)<=remaining*1.03)
                    {result.Add(goal);return true;}
                    Vec2 current=start;int index=reverse.Count-1;
                    while(index>=0)
                    {
                        // Jumps to the waypoint nearest the goal that is visible from current and,
                        // with varied speeds, reachable directly within 2% of its grid time.
                        // Otherwise it steps to the next node. The loop ends after adding
                        // reverse[0], the goal.
                        int reach=index;
                        for(int i=0;i<index;i++)
                            if(Clear(current,reverse[i])&&(highestSpeed==1||WalkingTime(current,reverse[i])<=(remaining-reverseTime[i])*1.02))
                                {reach=i;break;}
                        current=reverse[reach];remaining=reverseTime[reach];result.Add(current);index=reach-1;
                    }
                    return true;
                }
                closed[d]=generation;
                int x=d%width,y=d/width;
                for(int i=0;i<Dx.Length;i++)
                {
                    if((edges[d]&(1<<i))==0)continue;int nx=x+Dx[i],ny=y+Dy[i],n=ny*width+nx;
                    if(closed[n]==generation)continue;Touch(n);
                    bool diagonal=Dx[i]!=0&&Dy[i]!=0;
                    // Step length (0.5, or 0.5·√2 for diagonals) divided by the average speed of
                    // both ends. An orthogonal step between speeds 1 and 2 costs 0.5/1.5 ≈ 0.333.
                    double candidate=cost[d]+(diagonal?.7071067811865476:.5)/((speed[d]+speed[n])*.5);
                    if(candidate>=cost[n])continue;
                    cost[n]=candidate;parent[n]=d;score[n]=candidate+Vec2.Distance(Point(n),Point(g))/highestSpeed;
                    // A node already queued is moved up in place. heapPosition -1 marks nodes not
                    // in the heap.
                    if(heapPosition[n]<0)Push(n);else Up(heapPosition[n]);
                }
            }
            return false;
        }
        void Touch(int node)
        {
            if(seen[node]==generation)return;
            seen[node]=generation;cost[node]=double.PositiveInfinity;parent[node]=-1;heapPosition[node]=-1;
        }
        bool Before(int a,int b)
        {
            // Equal scores fall back to node index, so searches are deterministic.
            return score[a]<score[b]||(score[a]==score[b]&&a<b);
        }
        void Swap(int a,int b)
        {
            int value=heap[a];heap[a]=heap[b];heap[b]=value;heapPosition[heap[a]]=a;heapPosition[heap[b]]=b;
        }
        void Up(int index)
        {
            while(index>0)
            {
                int parent=(index-1)/2;if(!Before(heap[index],heap[parent]))break;Swap(index,parent);index=parent;
            }
        }
        void Push(int node) { heap[heapCount]=node;heapPosition[node]=heapCount;Up(heapCount++); }
        int Pop()
        {
            int best=heap[0];heapPosition[best]=-1;heapCount--;
            if(heapCount==0)return best;heap[0]=heap[heapCount];heapPosition[heap[0]]=0;
            int index=0;
            while(index*2+1<heapCount)
            {
                int child=index*2+1;if(child+1<heapCount&&Before(heap[child+1],heap[child]))child++;
                if(!Before(heap[child],heap[index]))break;Swap(index,child);index=child;
            }
            return best;
        }
    }
}
