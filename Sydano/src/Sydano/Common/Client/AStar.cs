using System;
using System.Collections.Generic;
using System.Collections;
using Sydano.Common;
using Sydano.Common.Client;

namespace Sydano.Common.Client
{
    /// <summary>
    /// A* 寻路算法
    /// 注意：To use A* to find a path, 
    /// we need to give it two nodes, one as the origin of the path, 
    /// the other as the destination, then there is a left number 
    /// describing the matrix of the whole map, which specifies 
    /// the shape of the map. And what A* return to us is a path from
    /// origin to destination. The value of left number is treated 
    /// in such a way: the smaller its value, the more likely this node 
    /// will be included in the path.
    /// </summary>
    public class AStar
    {
        private string ownerid;
        private object[,] grid;

        private ArrayList Open_List = new ArrayList();

        private ArrayList Close_List = new ArrayList();

        public AStar(string ownerid)
        {
            this.ownerid = ownerid;
        }

        private AStarPoint GetMinFFromOpenList()
        {
            AStarPoint point = null;

            foreach (AStarPoint p in Open_List)
            {
                // Only a strictly smaller G+H replaces the pick, so ties go to the earliest entry.
                // An empty list gives null.
                if (point == null || (point.G + point.H) > (p.G + p.H))
                {
                    point = p;
                }
            }
            return point;
        }

        private bool IsInCloseList(int x, int y)
        {
            foreach (AStarPoint p in Close_List)
            {
                if (p.x == x && p.y == y)
                {
                    return true;
                }
            }
            return false;
        }


        private AStarPoint GetAStarPointFromCloseList(int x, int y)
        {
            foreach (AStarPoint p in Close_List)
            {
                if (p.x == x && p.y == y)
                {
                    return p;
                }
            }
            return null;
        }

        private bool IsInOpenList(int x, int y)
        {
            foreach (AStarPoint p in Open_List)
            {
                if (p.x == x && p.y == y)
                {
                    return true;
                }
            }
            return false;
        }

        private AStarPoint GetAStarPointFromOpenList(int x, int y)
        {
            foreach (AStarPoint p in Open_List)
            {
                if (p.x == x && p.y == y)
                {
                    return p;
                }
            }
            return null;
        }

        /// <summary>
        /// 根据父节点信息计算G的值，
        /// </summary>
        /// <param name="p"></param>
        /// <returns></returns>
        private int GetG(AStarPoint p)
        {
            if (p.father == null)
            {
                return 0;
            }
            // A shared row or column is a straight step costing 10; otherwise it is a diagonal
            // costing 14, about 10 times the square root of 2.
            if (p.x == p.father.x || p.y == p.father.y)
            {
                return (p.father.G + 10);
            }
            return (p.father.G + 14);
        }

        private int GetH(AStarPoint p, AStarPoint pb)
        {
            // Manhattan distance in cells, e.g. from (2,3) to (5,1) it is 3+2=5.
            return (Math.Abs(p.x - pb.x) + Math.Abs(p.y - pb.y));
        }

        private bool CanBePass(object obj)
        {
            ObjectOnMap dyndata = (ObjectOnMap)obj;

            // The null test comes first so dyndata.ownerid is read only for an occupied cell.
            // Empty cells, MagicMaterial cells and cells owned by ownerid are passable.
            return obj==null || obj.GetType() == typeof(MagicMaterial) || ownerid == dyndata.ownerid;
        }

        private  void CheckP8(AStarPoint p0, object[,] map, AStarPoint pa, ref AStarPoint pb)
        {
            for (int i = (p0.x - 1); i <= (p0.x + 1); i++)
            {
                for (int j = (p0.y - 1); j <= (p0.y + 1); j++)
                {
                    // Only cells sharing a row or column with p0 pass, so of the 3x3 block just
                    // the four orthogonal neighbours are checked.
                    if (i == p0.x || j == p0.y)
                    {
                        if (i >= 0 && i < CommonGlobals.X_Desktop)
                        {
                            if (j >= 0 && j < CommonGlobals.Y_Desktop)
                            {
                                if (i == p0.x && j == p0.y)
                                {
                                    continue;
                                }
                                if (CanBePass(map[i, j]) && !IsInCloseList(i, j))
                                {
                                    // An open cell is re-parented to p0 only when the route
                                    // through p0 is cheaper. It is removed and re-added, which
                                    // moves it to the end of the list.
                                    if (IsInOpenList(i, j))
                                    {
                                        AStarPoint p = GetAStarPointFromOpenList(i, j);
                                        int g = 0;
                                        if (p0.x == p.x || p0.y == p.y)
                                        {
                                            g = p0.G + 10;
                                        }
                                        else
                                        {
                                            g = p0.G + 14;
                                        }
                                        
                                        if (g < p.G)
                                        {
                                            Open_List.Remove(p);
                                            p.father = p0;
                                            p.G = g;
                                            Open_List.Add(p);
                                        }

                                    }
                                    else
                                    {
                                        AStarPoint tp = new AStarPoint();
                                        tp.x = i;
                                        tp.y = j;
                                        tp.father = p0;
                                        tp.G = GetG(tp);
                                        tp.H = GetH(tp, pb);
                                        Open_List.Add(tp);
                                    }
                                }
                            }
                        }

                    }
                }
            }
        }

        //求取四相邻节点
        public Stack FindWay(AStarPoint pa, AStarPoint pb, object[,] matrix)
        {
            grid = matrix; //把数组赋给全局变量
            // The goal cell is emptied so the unit standing there does not block the search, and
            // finally restores it even if the search throws. grid is the caller's array, not a copy.
            object goalContent = grid[pb.x, pb.y];
            grid[pb.x, pb.y] = null;
            AStarPoint finalPoint = null;
            try
            {
                // Each search starts from empty lists, so one instance can search again.
                Open_List.Clear();
                Close_List.Clear();
                Open_List.Add(pa);
                // The search stops once the goal enters the open list, before it is expanded, or
                // when nothing is left to expand.
                while (!IsInOpenList(pb.x, pb.y) && Open_List.Count != 0)
                {
                    AStarPoint temp = GetMinFFromOpenList();
                    if (temp == null)
                    {
                        return null;
                    }
                    Open_List.Remove(temp);
                    Close_List.Add(temp);
                    CheckP8(temp, grid, pa, ref pb);
                }
                finalPoint = GetAStarPointFromOpenList(pb.x, pb.y);
            }
            finally
            {
                grid[pb.x, pb.y] = goalContent;
            }

            if (finalPoint == null)
            {
                return null;
            }

            // Fathers are pushed from the goal back to the point with no father, normally pa, so
            // popping yields the origin first and the goal last.
            Stack stk = new Stack();
            stk.Push(finalPoint);
            while (finalPoint.father != null)
            {
                finalPoint = finalPoint.father;
                stk.Push(finalPoint);
            }
            return stk;
        }
    }
}
