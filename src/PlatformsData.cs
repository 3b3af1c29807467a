using System.Collections.Generic;
using UnityEngine;



/// <summary>
/// Aggregates a left and a right PlatformData into combined weights, centre-of-mass positions and a
/// smoothed centre value; it holds references to the two platforms, so callers see any later
/// changes made to them.
/// </summary>
[System.Serializable]
public class PlatformsData
{
    /// <summary>
    /// The smooth value to use to apply a smooth on the result
    /// </summary>
    public Vector2 currentSmoothValue;

    private PlatformData.Status _simplifiedStatus;

    /// <summary>
    /// List of the previous data returned by the platforms to use for smoothing
    /// </summary>
    private List<Vector2> _previousDatas = new List<Vector2>();

    private PlatformData platformResultLeft;
    private PlatformData platformResultRight;

    /// <summary>
    /// Must be called before the weight and centre methods return anything but zero, since they
    /// treat a null platform as empty.
    /// </summary>
    public void Set(PlatformData left, PlatformData right)
    {
        platformResultLeft = left;
        platformResultRight = right;
    }

    /// <summary>
    /// Expects at least three space-separated numbers; commas are turned into dots first so "1,5"
    /// parses as 1.5. Fewer fields throw on indexing.
    /// </summary>
    public void Set(string simplifiedDatas, float amplitudeHorizontal, float amplitudeVertical)
    {
        string[] data = simplifiedDatas.Replace(',', '.').Split(' ');
        float a = KFORCE_GetDataFlow.Parse<float>(data[0]);
        float x = KFORCE_GetDataFlow.Parse<float>(data[1]);
        float y = KFORCE_GetDataFlow.Parse<float>(data[2]);

        // Scales x and y to about [-1,1] against half the amplitude: with amplitudeHorizontal 200
        // and x 50, dx is 0.5.
        float dx = x / (amplitudeHorizontal / 2f);
        float dy = y / (amplitudeVertical / 2f);

        float sx = (dy + 1f) / 2f;
        float cx = (1f - dy) / 2f;

        float sy = (dx + 1f) / 2f;
        float cy = (1f - dx) / 2f;

        // Divides by dx + dy, which is zero when both are zero or equal and opposite, giving NaN
        // or infinity.
        float k = dx / (dx + dy);
        float l = dy / (dx + dy);

        float weightFrontLeft = 0;
        float weightFrontRight = 0;
        float weightRearLeft = 0;
        float weightRearRight = 0;

        // Each platform gets its front value twice and its rear value twice, one for each of its
        // two sensors.
        platformResultLeft.Set(weightFrontLeft, weightFrontLeft, weightRearLeft, weightRearLeft);
        platformResultRight.Set(weightFrontRight, weightFrontRight, weightRearRight, weightRearRight);
    }




    #region Status methods
    public PlatformData.Status GetStatus()
    {
        // Reports the lower of the two platform statuses, so the pair only counts as far along as
        // its least advanced platform; this relies on the enum's numeric order.
        return (PlatformData.Status)Mathf.Min((int)platformResultLeft.GetStatus(), (int)platformResultRight.GetStatus());
    }

    public PlatformData.Status GetSimplifiedStatus()
    {
        return _simplifiedStatus;
    }

    public void SetSimplifiedStatus(PlatformData.Status s){
        _simplifiedStatus = s;
    }

    /// <summary>
    /// Return the status of the platforms. DISCONNECTED, SERACHING, CONNECTED or READING
    /// </summary>
    /// <returns></returns>
    public string GetStringStatus()
    {
        switch (GetStatus())
        {
            case PlatformData.Status.DISCONNECTED:
                return GlobalFunctions.Localize( "Déconnecté", "Disconnected" );
            case PlatformData.Status.SEARCHING:
                return GlobalFunctions.Localize( "Recherche...", "Searching..." );
            case PlatformData.Status.CONNECTED:
                return GlobalFunctions.Localize( "Trouvé", "Found" );
            case PlatformData.Status.READING:
                return GlobalFunctions.Localize( "Connecté", "Connected" );
        }
        // Reached only for a status value outside the four handled cases.
        return string.Empty;
    }

    /// <summary>
    /// Return the simplified status. DISCONNECTED, SERACHING, CONNECTED or READING
    /// </summary>
    /// <returns></returns>
    public string GetSimplifiedStringStatus()
    {
        switch (GetSimplifiedStatus())
        {
            case PlatformData.Status.DISCONNECTED:
                return GlobalFunctions.Localize( "Déconnecté", "Disconnected" );
            case PlatformData.Status.SEARCHING:
                return GlobalFunctions.Localize( "Recherche...", "Searching..." );
            case PlatformData.Status.CONNECTED:
                return GlobalFunctions.Localize( "Trouvé", "Found" );
            case PlatformData.Status.READING:
                return GlobalFunctions.Localize( "Connecté", "Connected" );
        }
        return string.Empty;
    }

    #endregion
    #region Weight methods

    /// <summary>
    /// Return the sum weight of the left platform sensors :
    /// FrontLeft + RearLeft
    /// </summary>
    /// <returns></returns>
    public float GetWeightLeft()
    {
        if (platformResultLeft == null)
        {
            return 0f;
        }

        return platformResultLeft.GetWeightTotal();
    }

    /// <summary>
    /// Return the sum weight of the right platform sensors :
    /// FrontRight + RearRight
    /// </summary>
    /// <returns></returns>
    public float GetWeightRight()
    {
        if (platformResultRight == null)
        {
            return 0f;
        }

        return platformResultRight.GetWeightTotal();
    }

    /// <summary>
    /// Return the sum weight of the sensors on front area :
    /// FrontLeft + FrontRight
    /// </summary>
    /// <returns></returns>
    public float GetWeightFront()
    {
        if (platformResultLeft == null || platformResultRight == null)
        {
            return 0f;
        }

        return platformResultLeft.GetWeightFront() + platformResultRight.GetWeightFront();
    }

    /// <summary>
    /// Return the sum weight of the sensors on rear area :
    /// RearLeft + RearRight
    /// </summary>
    /// <returns></returns>
    public float GetWeightRear()
    {
        if (platformResultLeft == null || platformResultRight == null)
        {
            return 0f;
        }

        return platformResultLeft.GetWeightRear() + platformResultRight.GetWeightRear();
    }

    /// <summary>
    /// Return the sum of all weight :
    /// LeftWeight + RightWeight
    /// </summary>
    /// <returns></returns>
    public float GetWeightTotal()
    {
        if (platformResultLeft == null || platformResultRight == null)
        {
            return 0f;
        }

        return platformResultLeft.GetWeightTotal() + platformResultRight.GetWeightTotal();
    }

    #endregion

    /// <summary>
    /// Return the platform instance on the left construct
    /// </summary>
    /// <returns></returns>
    public PlatformData GetPlatformLeft()
    {
        return platformResultLeft;
    }

    /// <summary>
    /// Return the platform instance on the right construct
    /// </summary>
    /// <returns></returns>
    public PlatformData GetPlatformRight()
    {
        return platformResultRight;
    }


    #region Center of mass

    /// <summary>
    /// Returns the position in 2D of the center of mass (x and y).
    /// Attention, this number is NOT centered between [-1,1]. 
    /// The position absolute will depend of the size of the platforms as cm.
    /// </summary>
    /// <returns></returns>
    public Vector2 GetCenterOfMassAbsolute()
    {
        // Both platforms are needed because the result is a weighted mix of their positions.
        if ( GetPlatformLeft() == null || GetPlatformRight() == null )
        {
            Debug.LogWarning( "Can't find platforms" );
            return Vector2.zero;
        }

        // Left anchor point
        Vector2 leftPosition = platformResultLeft.GetCenterOfMassAbsolute()
            - new Vector2( ( KFORCE_Settings.instance.PlatformSpace / 2f) + ( KFORCE_Settings.instance.PlatformSizeHorizontal / 2f ), 0f );

        // Right anchor point
        Vector2 rightPosition = platformResultRight.GetCenterOfMassAbsolute()
            + new Vector2( ( KFORCE_Settings.instance.PlatformSpace / 2f) + ( KFORCE_Settings.instance.PlatformSizeHorizontal / 2f ), 0f );

        // Do the calcul
        if ( GetWeightTotal() > 2f )
        {
            // Weighted mean of the two anchored positions: with 30 kg left and 10 kg right the
            // result lies a quarter of the way from the left position to the right one.
            return ( leftPosition * GetWeightLeft() + rightPosition * GetWeightRight() ) / GetWeightTotal();
        }
        else
        {
            return Vector2.zero;
        }
    }

    /// <summary>
    /// Return the position in 2D of the center of mass (x and y) relative, sensors positions, to the platform size.
    /// The returned vector is normalized :
    /// -1,1 	    1,1
    ///
    ///       0,0
    ///
    /// -1,-1       1,-1
    /// </summary>
    /// <returns></returns>
    public Vector2 GetCenterOfMassRelative()
    {
        if ( GetPlatformLeft() == null || GetPlatformRight() == null )
        {
            Debug.LogWarning( "Can't find platforms" );
            return Vector2.zero;
        }

        Vector2 centerOfMass = GetCenterOfMassAbsolute();

        // Apply the calculation
        centerOfMass.y /= KFORCE_Settings.instance.PlatformSizeVertical / 2f;
        // Divides x by half the full width of both platforms plus the gap; with the default
        // settings that is (165*2 + 100) / 2 = 215 cm.
        centerOfMass.x /= ( KFORCE_Settings.instance.PlatformSizeHorizontal * 2f + KFORCE_Settings.instance.PlatformSpace ) / 2f;

        return centerOfMass;
    }

    /// <summary>
    /// Return the position in 2D of the center of mass (x and y) relative, by the effective position of the sensors.
    /// The returned vector is normalized :
    /// -1,1 	    1,1
    ///
    ///       0,0
    ///
    /// -1,-1       1,-1
    /// </summary>
    /// <returns></returns>
    public Vector2 GetCenterOfMassRelativeSensor()
    {
        if ( GetPlatformLeft() == null || GetPlatformRight() == null )
        {
            Debug.LogWarning( "Can't find platforms" );
            return new Vector2();
        }
        // Maps each platform's [-1,1] sensor position into [0,1] so the two can be placed side by
        // side on one [0,1] scale.
        Vector2 platformLeftAnchor = GetAnchorPosition( GetPlatformLeft().GetCenterOfMassRelativeSensor() );

        //Calcul position x on platform scale
        Vector2 leftPosition = new Vector2(
            ( platformLeftAnchor.x ) * KFORCE_Settings.instance.PlatformSizeHorizontal / ( KFORCE_Settings.instance.PlatformSizeHorizontal * 2 + KFORCE_Settings.instance.PlatformSpace ),
            GetAnchorPosition( GetPlatformLeft().GetCenterOfMassRelativeSensor() ).y );
        // Mirrors the left calculation from the right edge, so the right platform occupies the top
        // of the [0,1] range.
        Vector2 rightPosition = new Vector2(
            1f - (1f - GetAnchorPosition( GetPlatformRight().GetCenterOfMassRelativeSensor() ).x) * KFORCE_Settings.instance.PlatformSizeHorizontal / ( KFORCE_Settings.instance.PlatformSizeHorizontal * 2 + KFORCE_Settings.instance.PlatformSpace ),
            GetAnchorPosition( GetPlatformRight().GetCenterOfMassRelativeSensor() ).y );

        // Do the calcul
        if ( GetWeightTotal() > 2f ){
            Vector2 com = ( leftPosition * GetWeightLeft() + rightPosition * GetWeightRight() ) / GetWeightTotal();
            // Turns the combined [0,1] position back into [-1,1].
            return ( com * 2 - Vector2.one );
        }
        else{
            return Vector2.zero;
        }
    }

    /// <summary>
    /// Returns the position in 2D of the triangular center of mass (x and y). 
    /// The centet of mass is calculated only with Front and Rear sensors, Left and Right are not impacted.
    /// Attention, this number is NOT centered between [-1,1].
    /// The position absolute will depend of the size of the platforms as cm.
    /// </summary>
    /// <returns></returns>
    public Vector2 GetCenterOfMassTriangularAbsolute()
    {
        if ( GetPlatformLeft() == null || GetPlatformRight() == null )
        {
            Debug.LogWarning( "Can't find platforms" );
            return Vector2.zero;
        }

        // Share of rear weight on the right-hand sensor; with 1 kg or less on that side the share
        // defaults to 0.5 (the middle) to avoid dividing by near-zero.
        float rearLeftRatio = GetPlatformLeft().GetWeightRear() > 1 ? GetPlatformLeft().GetWeightRearRight() / GetPlatformLeft().GetWeightRear() : .5f;
        float rearRightRatio = GetPlatformRight().GetWeightRear() > 1 ? GetPlatformRight().GetWeightRearRight() / GetPlatformRight().GetWeightRear() : .5f;
        float frontLeftRatio = GetPlatformLeft().GetWeightFront() > 1 ? GetPlatformLeft().GetWeightFrontRight() / GetPlatformLeft().GetWeightFront() : .5f;
        float frontRightRatio = GetPlatformRight().GetWeightFront() > 1 ? GetPlatformRight().GetWeightFrontRight() / GetPlatformRight().GetWeightFront() : .5f;

        // Left anchor point
        float leftRearPositionX = -( KFORCE_Settings.instance.PlatformSpace / 2f ) - KFORCE_Settings.instance.PlatformSizeHorizontal / 2f - KFORCE_Settings.instance.SensorDistanceHorizontal / 2f + KFORCE_Settings.instance.SensorDistanceHorizontal * rearLeftRatio;
        // Places the rear point between the two sensors of a platform: share 0 gives the left
        // sensor, 1 the right, each half of SensorDistanceHorizontal from the platform centre.
        float rightRearPositionX = ( KFORCE_Settings.instance.PlatformSpace / 2f ) + KFORCE_Settings.instance.PlatformSizeHorizontal / 2f - KFORCE_Settings.instance.SensorDistanceHorizontal / 2f + KFORCE_Settings.instance.SensorDistanceHorizontal * rearRightRatio;

        float leftFrontPositionX = -( KFORCE_Settings.instance.PlatformSpace / 2f ) - KFORCE_Settings.instance.PlatformSizeHorizontal / 2f - KFORCE_Settings.instance.SensorDistanceHorizontal / 2f + KFORCE_Settings.instance.SensorDistanceHorizontal * frontLeftRatio;
        float rightFrontPositionX = ( KFORCE_Settings.instance.PlatformSpace / 2f ) + KFORCE_Settings.instance.PlatformSizeHorizontal / 2f - KFORCE_Settings.instance.SensorDistanceHorizontal / 2f + KFORCE_Settings.instance.SensorDistanceHorizontal * frontRightRatio;

        // Front sensors sit at +half the vertical sensor distance and rear ones at minus it, so y
        // runs from rear (negative) to front (positive).
        float positionY = KFORCE_Settings.instance.SensorDistanceVertical / 2f;

        // Calculate position rear
        Vector2 rearPosition = new Vector2( leftRearPositionX, -positionY );
        Vector2 rightRearPosition = new Vector2( rightRearPositionX, -positionY );

        // Calculate position front
        // With no front weight at all the front point is the middle of the front (it weighs 0).
        Vector2 frontPosition = GetWeightFront() == 0 ? new Vector2( 0, positionY ) : ( new Vector2( leftFrontPositionX, positionY ) * GetPlatformLeft().GetWeightFront()
            + new Vector2( rightFrontPositionX, positionY ) * GetPlatformRight().GetWeightFront() )
            / GetWeightFront();

        // Do the calcul
        if ( GetWeightTotal() < 2f )
        {
            return Vector2.zero;
        }
        else
        {
            // Mixes the two rear points and one combined front point by their weights, which is
            // why this centre is called triangular.
            Vector2 centerOfMass = ( rearPosition * GetPlatformLeft().GetWeightRear()
                + rightRearPosition * GetPlatformRight().GetWeightRear()
                + frontPosition * GetWeightFront() )
                / GetWeightTotal();

            return centerOfMass;
        }
    }

    /// <summary>
    /// Returns the position in 2D of the triangular center of mass (x and y). 
    /// The centet of mass is calculated only with Front and Rear sensors, Left and Right are not impacted.
    /// The returned vector is normalized :
    /// -1,1 	    1,1
    ///
    ///       0,0
    ///
    /// -1,-1       1,-1
    /// </summary>
    /// <returns></returns>
    public Vector2 GetCenterOfMassTriangularRelative()
    {
        if ( GetPlatformLeft() == null || GetPlatformRight() == null )
        {
            Debug.LogWarning( "Can't find platforms" );
            return Vector2.zero;
        }

        Vector2 centerOfMass = GetCenterOfMassTriangularAbsolute();

        // Apply the calculation
        centerOfMass.y /= KFORCE_Settings.instance.PlatformSizeVertical / 2f;
        centerOfMass.x /= ( KFORCE_Settings.instance.PlatformSizeHorizontal * 2f + KFORCE_Settings.instance.PlatformSpace ) / 2f;

        return centerOfMass;
    }

    /// <summary>
    /// Returns the position in 2D of the triangular center of mass (x and y). 
    /// The centet of mass is calculated only with Front and Rear sensors, Left and Right are not impacted.
    /// The returned vector is normalized :
    /// -1,1 	    1,1
    ///
    ///       0,0
    ///
    /// -1,-1       1,-1
    /// </summary>
    /// <returns></returns>
    public Vector2 GetCenterOfMassTriangularRelativeSensor()
    {
        if ( GetPlatformLeft() == null || GetPlatformRight() == null )
        {
            Debug.LogWarning( "Can't find platforms" );
            return Vector2.zero;
        }

        Vector2 centerOfMass = GetCenterOfMassTriangularAbsolute();

        // Apply the calculation
        centerOfMass.y /= KFORCE_Settings.instance.SensorDistanceVertical / 2f;
        // Normalises against the sensor spans instead of the platform sizes, so it can reach
        // beyond [-1,1] when the load sits outside the sensors.
        centerOfMass.x /= ( KFORCE_Settings.instance.SensorDistanceHorizontal * 2f + KFORCE_Settings.instance.PlatformSpace ) / 2f;

        return centerOfMass;
    }

    /// <summary>
    /// Maps [-1,1] to [0,1]: -1 gives 0, 0 gives 0.5, 1 gives 1.
    /// </summary>
    private Vector2 GetAnchorPosition( Vector2 position )
    {
        return (Vector2.one * 0.5f) + position * 0.5f;
    }

    #endregion
    #region Filter - Smooth center of mass

    /// <summary>
    /// Appends the latest centre to the history and publishes the raw value until the history holds
    /// smooth entries, or always when smooth is below 2.
    /// </summary>
    public void CalculateSmoothCenterOfMassTriangularRelativeSensor( int smooth )
    {

        if ( GetPlatformLeft() == null || GetPlatformRight() == null )
        {
            Debug.LogWarning( "Can't find platforms" );
            return;
        }

        Vector2 centerOfMass = GetCenterOfMassTriangularRelativeSensor();

        _previousDatas.Add( centerOfMass );
        if ( _previousDatas.Count < smooth || smooth < 2 )
        {
            currentSmoothValue = centerOfMass;
        }
        else
        {
            // Do the calcul
            centerOfMass = MovingArithmeticAverage( _previousDatas, smooth );

            currentSmoothValue = centerOfMass;
        }

        // Remove elements more than 2 times the smooth value (at least 2)
        while ( _previousDatas.Count > Mathf.Max( smooth, 1 ) * 2 )
        {
            _previousDatas.RemoveAt( 0 );
        }
    }

    /// <summary>
    /// Same as above for an externally supplied value; both methods share one history, so mixing
    /// calls blends their inputs.
    /// </summary>
    public void CalculateSmoothCenterOfMass( Vector2 data, int smooth )
    {

        if ( GetPlatformLeft() == null || GetPlatformRight() == null )
        {
            Debug.LogWarning( "Can't find platforms" );
            return;
        }

        _previousDatas.Add( data );
        if ( _previousDatas.Count < smooth || smooth < 2 )
        {
            currentSmoothValue = data;
        }
        else
        {
            // Do the calcul
            data = MovingArithmeticAverage( _previousDatas, smooth );

            currentSmoothValue = data;
        }

        // Remove elements more than 2 times the smooth value (at least 2)
        while ( _previousDatas.Count > Mathf.Max( smooth, 1 ) * 2 )
        {
            _previousDatas.RemoveAt( 0 );
        }

    }

    /// <summary>
    /// Linearly weighted average of the newest count entries: the newest gets weight n, the oldest
    /// 1. With three values a, b, c (c newest): (3c + 2b + a) / 6. A count of zero or less uses the
    /// whole list.
    /// </summary>
    private Vector2 MovingArithmeticAverage( List<Vector2> list, int count )
    {
        if ( list == null )
            return Vector2.zero;

        int n = count <= 0 ? list.Count : Mathf.Min( list.Count, count );
        if ( n == 0 )
            return Vector2.zero;

        Vector2 sum = Vector2.zero;
        float denom = 0;
        for ( int i = 0; i < n; i++ )
        {
            float index = ( n - i );
            denom += index;
            sum += list[list.Count - 1 - i] * index;
        }
        sum /= denom;

        return sum;
    }

    #endregion

    /// <summary>
    /// Return the data in string to be readable.
    /// </summary>
    /// <returns></returns>
    public override string ToString()
    {
        string weightText = GlobalFunctions.Localize( "Poids total", "Total weight" );
        return string.Format( "{0} :\n{1}kg",
            weightText,
            GetWeightTotal() );
    }
}
